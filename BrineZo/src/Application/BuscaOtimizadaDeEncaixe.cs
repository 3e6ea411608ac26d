using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

using BrineZo.Domain;

namespace BrineZo.Application
{
    public sealed class OpcoesDaBuscaOtimizada
    {
        /// <summary>
        /// O prazo padrão da busca: 10 minutos. Outro prazo vai em <see cref="TempoMaximo"/>.
        /// </summary>
        public static readonly TimeSpan TempoPadrao = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Tentativas seguidas sem melhora depois das quais a busca desiste antes do prazo;
        /// 0 desliga.
        /// </summary>
        public int MaximoSemMelhora { get; set; }
        /// <summary>
        /// Semente do sorteio dos operadores, quando se quer repetir uma busca; sem ela, a
        /// semente é derivada das peças e da largura.
        /// </summary>
        public int? Semente { get; set; }
        /// <summary>Ordem de onde a busca parte, no lugar das ordens iniciais; tem de ter as mesmas peças.</summary>
        public IReadOnlyList<PecaParaEncaixe>? OrdemDePartida { get; set; }
        /// <summary>Critério entre ângulos usado com a <see cref="OrdemDePartida"/>.</summary>
        public int CriterioDePartida { get; set; }
        /// <summary>Nome mostrado para a <see cref="OrdemDePartida"/>.</summary>
        public string? NomeDaPartida { get; set; }
        /// <summary>Chamado ao fim de cada montagem de ordem inicial.</summary>
        public Action<ResultadoEncaixeEmFaixa>? AoTerminarOrdemInicial { get; set; }
        /// <summary>Chamado sempre que aparece um resultado melhor.</summary>
        public Action<ResultadoEncaixeEmFaixa>? AoMelhorar { get; set; }
        /// <summary>Prazo da fase dos operadores, contado depois das ordens iniciais.</summary>
        public TimeSpan TempoMaximo { get; set; } = TempoPadrao;
        /// <summary>Quantas ordens iniciais montar antes dos operadores.</summary>
        public int OrdensIniciais { get; set; } = 6;
    }

    public sealed class ResultadoDaBuscaOtimizada
    {
        public ResultadoEncaixeEmFaixa? Melhor { get; set; }
        public List<PecaParaEncaixe>? MelhorOrdem { get; set; }
        public int CriterioEntreAngulos { get; set; }
        /// <summary>Comprimento da melhor partida (a melhor ordem inicial), em milímetros.</summary>
        public double MelhorInicial { get; set; }
        /// <summary>Qual ordem inicial deu a melhor partida.</summary>
        public string? OrdemInicial { get; set; }
        public int Avaliacoes { get; set; }
        public int Melhorias { get; set; }
        /// <summary>Quantas montagens foram interrompidas no limite da melhor até ali, sem terminar o encaixe.</summary>
        public int CortadasCedo { get; set; }
        /// <summary>Peças do começo inalterado, somadas em todas as montagens dos operadores.</summary>
        public long PecasReaproveitadas { get; set; }
        /// <summary>Peças a partir da primeira mudança, somadas em todas as montagens dos operadores.</summary>
        public long PecasCalculadas { get; set; }
        public TimeSpan Tempo { get; set; }
        public TimeSpan TempoDasOrdensIniciais { get; set; }
        public bool Cancelada { get; set; }
    }

    public sealed class ProgressoDaBuscaOtimizada
    {
        public ProgressoDaBuscaOtimizada(int avaliacoes, int melhorias, double melhorMm, double inicialMm, TimeSpan decorrido, TimeSpan prazo, string? etapa)
        {
            Avaliacoes = avaliacoes; Melhorias = melhorias; MelhorMm = melhorMm; InicialMm = inicialMm;
            Decorrido = decorrido; Prazo = prazo; Etapa = etapa;
        }

        public int Avaliacoes { get; }
        /// <summary>Quantas melhorias os operadores acharam até aqui.</summary>
        public int Melhorias { get; }
        public double MelhorMm { get; }
        public double InicialMm { get; }
        public TimeSpan Decorrido { get; }
        public TimeSpan Prazo { get; }
        public string? Etapa { get; }
        public double GanhoPercentual => InicialMm > 0 ? (InicialMm - MelhorMm) / InicialMm * 100.0 : 0.0;

        /// <summary>Linha pronta para detalhe ou log.</summary>
        public string Descrever()
        {
            // Durante a montagem das ordens iniciais a busca em si ainda não começou.
            if (Etapa != null)
            {
                return $"{Etapa} · melhor {MelhorMm:0.0} mm · "
                     + $"{Decorrido:mm\\:ss} (a busca de {Prazo:mm\\:ss} começa depois)";
            }
            return $"montagem {Avaliacoes} · {Melhorias} melhoria(s) · "
                 + $"melhor {MelhorMm:0.0} mm ({GanhoPercentual:0.00}% abaixo do inicial) · "
                 + $"{Decorrido:mm\\:ss} de {Prazo:mm\\:ss}";
        }
    }

    /// <summary>
    /// Busca uma ordem de peças que encaixe numa faixa de largura fixa com o menor comprimento.
    ///
    /// Primeiro monta algumas ordens iniciais (ou a ordem de partida dada); depois aplica à
    /// melhor ordem trocas, arrastos e inversões, até o prazo, o cancelamento ou o limite de
    /// tentativas sem melhora. Todas as montagens mantêm a ordem dada
    /// (<see cref="ConfiguracaoDeNesting.ManterOrdemDasPecas"/>).
    /// </summary>
    public sealed class BuscaOtimizadaDeEncaixe
    {
        public const string NomeDoResultado = "busca otimizada";

        /// <summary>
        /// Um encaixe só vale como melhor quando termina pelo menos isto abaixo do melhor até
        /// ali. Diferenças menores são ponto flutuante e arredondamento.
        /// </summary>
        public const double GanhoMinimoMm = 0.05;

        private readonly ServicoDeNfp _servicoNfp;
        private readonly OtimizadorDeNestingFfd _otimizador;
        private readonly EncaixeEmFaixa _motor;

        public BuscaOtimizadaDeEncaixe(ServicoDeNfp? servicoNfp = null)
        {
            _servicoNfp = servicoNfp ?? new ServicoDeNfp();
            _otimizador = new OtimizadorDeNestingFfd(_servicoNfp);
            _motor = new EncaixeEmFaixa(_otimizador);
        }

        /// <summary>O serviço de NFP compartilhado por todas as montagens desta busca.</summary>
        public ServicoDeNfp ServicoDeNfp => _servicoNfp;

        /// <param name="progresso">Pode ser nulo.</param>
        public ResultadoDaBuscaOtimizada Buscar(
            IReadOnlyList<PecaParaEncaixe> pecas,
            double larguraMm,
            ConfiguracaoDeNesting config,
            OpcoesDaBuscaOtimizada opcoes,
            IProgress<ProgressoDaBuscaOtimizada>? progresso = null,
            CancellationToken cancelamento = default)
        {
            opcoes ??= new OpcoesDaBuscaOtimizada();
            config ??= new ConfiguracaoDeNesting();
            var resultado = new ResultadoDaBuscaOtimizada();
            var cronometro = Stopwatch.StartNew();
            var prazo = opcoes.TempoMaximo;

            // With no pieces the engine is called directly. Encaixar then receives the null or
            // empty list as it stands.
            if (pecas == null || pecas.Count == 0)
            {
                resultado.Melhor = _motor.Encaixar(pecas!, larguraMm, config);
                return resultado;
            }

            // Tipos das peças e ordens já montadas, para não repetir montagens equivalentes.
            var tipoDe = TiposDasPecas(pecas);
            var visitadas = new HashSet<string>(StringComparer.Ordinal);
            List<PecaParaEncaixe>? melhorOrdem = null;
            ConfiguracaoDeNesting? configDaMelhor = null;
            ResultadoEncaixeEmFaixa? melhor = null;

            if (opcoes.OrdemDePartida != null)
            {
                // Uma ordem de partida dada (por exemplo, de uma busca anterior) tem de conter
                // as mesmas peças do encaixe.
                ConferirPartida(opcoes.OrdemDePartida, pecas);
            }
            // A starting order replaces all initial orders and yields exactly one attempt.
            // Otherwise at least one initial order is built even if OrdensIniciais is 0 or
            // negative.
            var nomes = opcoes.OrdemDePartida != null
                ? new List<string> { opcoes.NomeDaPartida ?? "ordem de partida" }
                : EncaixeEmFaixa.NomesDasTentativas(Math.Max(1, opcoes.OrdensIniciais)).ToList();

            foreach (var nome in nomes)
            {
                if (cancelamento.IsCancellationRequested) break;
                List<PecaParaEncaixe> ordem;
                int criterio;
                if (opcoes.OrdemDePartida != null)
                {
                    ordem = opcoes.OrdemDePartida.ToList();
                    criterio = opcoes.CriterioDePartida;
                }
                else
                {
                    ordem = EncaixeEmFaixa.OrdemDaTentativaPeloNome(pecas, nome, out criterio)!;
                }
                // The by-name lookup may return null for a name, and that attempt is simply
                // skipped.
                if (ordem == null) continue;
                // Cada ordem inicial roda numa cópia da configuração, com a ordem mantida e o
                // critério dela.
                var nesting = config.Clonar();
                nesting.ManterOrdemDasPecas = true;
                nesting.CriterioEntreAngulos = criterio;
                visitadas.Add(Chave(ordem, tipoDe, criterio));
                // The best length so far is passed as a limit, so the engine may stop early once a
                // run cannot beat it.
                var r = _motor.Encaixar(ordem, larguraMm, nesting, null, cancelamento, melhor?.ComprimentoUsadoMm);
                resultado.Avaliacoes++;
                // Guarda de qual ordem inicial veio o resultado.
                r.OrdemEscolhida = nome;
                // InterrompidaNoLimite is copied into InterrompidaPelaMelhor for the callback. A
                // run cut off at the limit never becomes the best.
                r.InterrompidaPelaMelhor = r.InterrompidaNoLimite;
                opcoes.AoTerminarOrdemInicial?.Invoke(r);
                // Uma montagem cancelada ou interrompida no limite da melhor não entra na disputa.
                if (!r.Resultado.Cancelado && !r.InterrompidaNoLimite && (melhor == null || MelhorQue(r, melhor)))
                {
                    opcoes.AoMelhorar?.Invoke(r);
                    melhor = r;
                    melhorOrdem = ordem;
                    configDaMelhor = nesting;
                    resultado.MelhorInicial = r.ComprimentoUsadoMm;
                    resultado.OrdemInicial = nome;
                }
                progresso?.Report(new ProgressoDaBuscaOtimizada(resultado.Avaliacoes, 0,
                    melhor?.ComprimentoUsadoMm ?? 0, resultado.MelhorInicial, cronometro.Elapsed,
                    prazo, $"ordem de partida \"{nome}\""));
            }

            if (melhor == null)
            {
                // Nenhuma ordem inicial terminou (por exemplo, por cancelamento): fica o encaixe
                // direto das peças.
                resultado.Melhor = _motor.Encaixar(pecas, larguraMm, config, null, cancelamento);
                resultado.Cancelada = cancelamento.IsCancellationRequested;
                resultado.Tempo = cronometro.Elapsed;
                return resultado;
            }
            // The operator deadline is measured separately from here on. Total time can therefore
            // exceed TempoMaximo by the time spent on the initial orders.
            resultado.TempoDasOrdensIniciais = cronometro.Elapsed;

            // Fase dos operadores: o prazo conta a partir daqui.
            var fim = new Stopwatch();
            fim.Start();
            // Without a seed, the seed derives from the pieces and width, so the same job repeats
            // the same sequence of moves.
            var sorteio = new Random(opcoes.Semente ?? SementeDo(pecas, larguraMm));
            int semMelhora = 0;

            while (!cancelamento.IsCancellationRequested && fim.Elapsed < prazo)
            {
                if (opcoes.MaximoSemMelhora > 0 && semMelhora >= opcoes.MaximoSemMelhora) break;

                // Every neighbour is generated from the current best order (hill climbing), never
                // from a rejected candidate.
                var ordem = Mudar(melhorOrdem!, tipoDe, sorteio, out int primeiraMudada);
                // Failed mutations and repeated type sequences count toward MaximoSemMelhora just
                // like non-improving runs, so the loop cannot spin forever on duplicates.
                if (ordem == null) { semMelhora++; continue; }
                // Neighbours use the winning initial order's criterion; the criterion itself is
                // never mutated.
                if (!visitadas.Add(Chave(ordem, tipoDe, configDaMelhor!.CriterioEntreAngulos)))
                {
                    semMelhora++;
                    continue;
                }

                // Reuse of the prefix is only offered when the best placed every piece in a single
                // attempt. Otherwise its placements would not match the prefix order.
                if (melhor.Resultado.NaoEncaixadas.Count == 0 && melhor.Tentativas == 1)
                {
                    // Com a melhor completa e montada de uma vez, o otimizador reaproveita as
                    // decisões do começo que não mudou.
                    _otimizador.ReaproveitarComeco(Decisoes(melhor, melhorOrdem!, primeiraMudada));
                }

                var candidato = _motor.Encaixar(ordem, larguraMm, configDaMelhor, null, cancelamento, melhor.ComprimentoUsadoMm);
                resultado.Avaliacoes++;
                // These counters are statistics only: the first primeiraMudada pieces are counted
                // as reused even when reuse was not offered above.
                resultado.PecasReaproveitadas += primeiraMudada;
                resultado.PecasCalculadas += ordem.Count - primeiraMudada;

                if (!candidato.Resultado.Cancelado && !candidato.InterrompidaNoLimite && MelhorQue(candidato, melhor))
                {
                    candidato.OrdemEscolhida = NomeDoResultado;
                    opcoes.AoMelhorar?.Invoke(candidato);
                    melhor = candidato;
                    melhorOrdem = ordem;
                    resultado.Melhorias++;
                    semMelhora = 0;
                }
                else
                {
                    if (candidato.InterrompidaNoLimite) resultado.CortadasCedo++;
                    semMelhora++;
                }

                progresso?.Report(new ProgressoDaBuscaOtimizada(resultado.Avaliacoes,
                    resultado.Melhorias, melhor.ComprimentoUsadoMm, resultado.MelhorInicial,
                    fim.Elapsed, prazo, null));
            }

            resultado.Melhor = melhor;
            resultado.MelhorOrdem = melhorOrdem;
            // The order and criterion are stored on the result so a later search can be started
            // from them.
            melhor.OrdemUsada = melhorOrdem;
            melhor.CriterioUsado = configDaMelhor!.CriterioEntreAngulos;
            resultado.CriterioEntreAngulos = configDaMelhor.CriterioEntreAngulos;
            resultado.Cancelada = cancelamento.IsCancellationRequested;
            resultado.Tempo = cronometro.Elapsed;

            // For example, going from 2000 to 1900 mm is a gain of 5.00%.
            double ganho = resultado.MelhorInicial > 0
                ? (resultado.MelhorInicial - melhor.ComprimentoUsadoMm) / resultado.MelhorInicial * 100.0
                : 0.0;
            melhor.TentativasDeOrdem = resultado.Avaliacoes;
            melhor.Avisos.Add(string.Format(CultureInfo.InvariantCulture,
                "Busca otimizada: {0} montagens em {1:0} s, {2} melhoria(s); {3:0.0} mm " +
                "(partida: \"{4}\", {5:0.0} mm, {6:0.00}% a menos).",
                resultado.Avaliacoes, resultado.Tempo.TotalSeconds, resultado.Melhorias,
                melhor.ComprimentoUsadoMm, resultado.OrdemInicial, resultado.MelhorInicial, ganho));
            return resultado;
        }

        // -------------------- a ordem de partida --------------------

        private static void ConferirPartida(IReadOnlyList<PecaParaEncaixe> partida, IReadOnlyList<PecaParaEncaixe> pecas)
        {
            // Referência a referência: duas peças podem ter o mesmo nome.
            if (partida.Count != pecas.Count || !new HashSet<PecaParaEncaixe>(partida).SetEquals(pecas))
                throw new ArgumentException("A ordem de partida não tem as mesmas peças do encaixe.", nameof(partida));
        }

        // -------------------- os operadores --------------------

        /// <summary>
        /// Gera um vizinho da <paramref name="base_"/> por troca, arrasto ou inversão a partir de
        /// uma posição sorteada. Trocas e arrastos só valem entre peças de tipos diferentes.
        /// Devolve a ordem nova e, por <paramref name="primeiraMudada"/>, a primeira posição cujo
        /// tipo difere da base. Nulo quando nenhum sorteio deu uma mudança.
        /// </summary>
        private static List<PecaParaEncaixe>? Mudar(
            List<PecaParaEncaixe> base_,
            Dictionary<PecaParaEncaixe, int> tipoDe,
            Random sorteio,
            out int primeiraMudada)
        {
            primeiraMudada = 0;
            int n = base_.Count;
            // Fewer than three pieces gives no neighbour. Null then counts as a try without
            // improvement.
            if (n < 3) return null;

            // Up to 20 draws are made before giving up. Draws that swap or drag pieces of the same
            // type are rejected.
            for (int tentativa = 0; tentativa < 20; tentativa++)
            {
                // Posição que muda, pela raiz quadrada do sorteio: inclina para o fim da ordem,
                // preservando mais do começo já montado.
                double r = Math.Sqrt(sorteio.NextDouble());
                // With 10 pieces, r=0 gives 1 and r=1 gives 8 (capped at n-2). The first 15% of
                // the order is never the start of a change.
                int inicio = Math.Min(n - 2, (int)(n * (0.15 + 0.85 * r)));
                var ordem = new List<PecaParaEncaixe>(base_);
                switch (sorteio.Next(3))
                {
                    case 0:
                    {
                        // Trocar duas peças próximas de tipos diferentes.
                        int a = inicio, b = Math.Min(n - 1, inicio + 1 + sorteio.Next(8));
                        if (tipoDe[ordem[a]] == tipoDe[ordem[b]]) continue;
                        (ordem[a], ordem[b]) = (ordem[b], ordem[a]);
                        break;
                    }
                    case 1:
                    {
                        // Arrastar: uma peça adiante, de outro tipo, passa para a posição sorteada.
                        int de = Math.Min(n - 1, inicio + 1 + sorteio.Next(12));
                        if (tipoDe[ordem[inicio]] == tipoDe[ordem[de]]) continue;
                        var peca = ordem[de]; ordem.RemoveAt(de); ordem.Insert(inicio, peca);
                        break;
                    }
                    default:
                    {
                        // Inverter um trecho curto da ordem.
                        int fim = Math.Min(n - 1, inicio + 2 + sorteio.Next(5));
                        ordem.Reverse(inicio, fim - inicio + 1);
                        break;
                    }
                }

                // k is the first position whose type differs from the base. Identical types before
                // k mean the pieces there are interchangeable, and the reused prefix depends on
                // this.
                int k = 0;
                while (k < n && tipoDe[ordem[k]] == tipoDe[base_[k]]) k++;
                if (k >= n) continue; // mesma sequência de tipos: nada mudou

                // Antes da primeira posição que muda de tipo, devolve as mesmas peças da base,
                // para o começo reaproveitado ser idêntico.
                for (int fim = 0; fim < k; fim++)
                {
                    // Pieces of the same type may have been permuted before k, for example by an
                    // inversion. Swapping the base's own instances back makes the prefix equal
                    // piece by piece, which Decisoes requires.
                    if (ordem[fim] == base_[fim]) continue;
                    int entra = ordem.IndexOf(base_[fim], fim + 1);
                    if (entra > 0) { (ordem[fim], ordem[entra]) = (ordem[entra], ordem[fim]); }
                }

                primeiraMudada = k;
                return ordem;
            }
            return null;
        }

        private static List<PosicionamentoDePeca> Decisoes(
            ResultadoEncaixeEmFaixa melhor,
            List<PecaParaEncaixe> ordem,
            int ate)
        {
            // Decisions are looked up by piece reference. A piece missing from the placed set
            // yields a null entry at its position.
            var porPeca = new Dictionary<PecaParaEncaixe, PosicionamentoDePeca>();
            foreach (var p in melhor.Resultado.Posicionadas) porPeca[p.Peca] = p;
            var decisoes = new List<PosicionamentoDePeca>(ate);
            for (int i = 0; i < ate && i < ordem.Count; i++)
                decisoes.Add(porPeca.TryGetValue(ordem[i], out var p) ? p : null!);
            return decisoes;
        }

        private static Dictionary<PecaParaEncaixe, int> TiposDasPecas(IReadOnlyList<PecaParaEncaixe> pecas)
        {
            // The type key is the outline and rule objects as a pair, compared with their own
            // equality; pieces sharing both count as one type.
            var porTipo = new Dictionary<(object, object), int>();
            var tipoDe = new Dictionary<PecaParaEncaixe, int>();
            foreach (var p in pecas)
            {
                var chave = (p.Contorno, p.Regra);
                // Types are numbered 0, 1, 2… in order of first appearance.
                if (!porTipo.TryGetValue(chave, out int tipo)) { tipo = porTipo.Count; porTipo[chave] = tipo; }
                tipoDe[p] = tipo;
            }
            return tipoDe;
        }

        // Pelos tipos, não pelas peças: ordens com a mesma sequência de tipos e o mesmo
        // critério contam como a mesma.
        private static string Chave(List<PecaParaEncaixe> ordem, Dictionary<PecaParaEncaixe, int> tipoDe, int criterio)
            => criterio + ":" + string.Join(",", ordem.Select(p => tipoDe[p]));

        private static int SementeDo(IReadOnlyList<PecaParaEncaixe> pecas, double larguraMm)
        {
            // Overflow is allowed to wrap; the value only needs to be deterministic.
            unchecked
            {
                int semente = 17;
                semente = semente * 31 + pecas.Count;
                semente = semente * 31 + (int)Math.Round(larguraMm);
                // Area is rounded to hundreds, so tiny floating-point differences in the outline
                // do not change the seed.
                semente = semente * 31 + (int)Math.Round(pecas.Sum(p => p.Contorno.AreaAbsoluta()) / 100.0);
                return semente;
            }
        }

        /// <summary>
        /// Fewer unplaced pieces always wins. Only on a tie does length count, and then it must be
        /// at least 0.05 mm shorter.
        /// </summary>
        private static bool MelhorQue(ResultadoEncaixeEmFaixa a, ResultadoEncaixeEmFaixa b)
        {
            int naoA = a.Resultado.NaoEncaixadas.Count;
            int naoB = b.Resultado.NaoEncaixadas.Count;
            if (naoA != naoB) return naoA < naoB;
            return a.ComprimentoUsadoMm < b.ComprimentoUsadoMm - GanhoMinimoMm;
        }
    }
}
