using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using BrineZo.Domain;
using BrineZo.Domain.Geometria;

namespace BrineZo.Application
{
public class EncaixeEmFaixa
{
    /// <summary>
    /// Caps strip growth at four attempts. Since the length doubles each time, the last attempt is
    /// eight times the initial length.
    /// </summary>
    private const int MaximoDeTentativas = 4;

    private const double FolgaDoLimiteMm = 1.0;

    private readonly IOtimizadorDeNesting _otimizador;

    public EncaixeEmFaixa(IOtimizadorDeNesting otimizador)
    {
        _otimizador = otimizador ?? throw new ArgumentNullException(nameof(otimizador));
    }

    /// <summary>
    /// Encaixa as peças numa faixa de largura dada, estendendo o comprimento da chapa quando for preciso.
    /// É assim que o aplicativo trabalha hoje: o material entra numa bobina de largura fixa e o que
    /// vale é o comprimento consumido.
    /// </summary>
    /// <remarks>
    /// Quando alguma peça não cabe nos ângulos permitidos (peça longa demais na diagonal, por exemplo),
    /// a faixa é alongada e a solução é refeita do zero. Sem limite de crescimento, peça que nunca
    /// encaixa deixaria o processo crescendo sem parar, por isso o teto de tentativas. Se na última
    /// ainda sobrar peça, o nesting devolve as peças sem posição e um aviso é registrado.
    /// </remarks>
    /// <param name="limiteDeComprimentoMm">
    /// Teto de comprimento da faixa. Com <c>null</c>, ela cresce até caber tudo. Com um valor, a solução
    /// é interrompida assim que alguma peça se posiciona além dele (mais a folga) e
    /// <see cref="ResultadoEncaixeEmFaixa.InterrompidaNoLimite"/> fica verdadeiro.
    /// </param>
    public ResultadoEncaixeEmFaixa Encaixar(
        IReadOnlyList<PecaParaEncaixe> pecas,
        double larguraMm,
        ConfiguracaoDeNesting config,
        IProgress<ProgressoNesting>? progresso = null,
        CancellationToken cancelamento = default,
        double? limiteDeComprimentoMm = null)
    {
        if (larguraMm <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(larguraMm), "Largura do material inválida.");
        }

        var saida = new ResultadoEncaixeEmFaixa { LarguraMm = larguraMm };

        if (pecas == null || pecas.Count == 0)
        {
            saida.Resultado = new ResultadoNesting();
            saida.Avisos.Add("Nenhuma peça para encaixar.");
            return saida;
        }

        // Só a área não basta: a faixa precisa JÁ conter a maior peça, com folga de duas vezes a maior
        // dimensão. Se a geometria fugir do cálculo, a faixa é alongada de novo até caber tudo.
        var areaTotal = pecas.Sum(p => p.Contorno.AreaAbsoluta());
        var maiorPeca = pecas.Max(p => MaiorDimensao(p.Contorno));
        // Worked example: 1,000,000 mm² of parts on a 1000 mm width gives 2000 mm. If the largest
        // diagonal is 500 mm, the start is max(2000, 500) + 2 × 500 = 3000 mm. The diagonal term
        // keeps the strip able to hold the largest part in any rotation, even when the total area
        // is small.
        var comprimentoInicial = Math.Max(2.0 * areaTotal / larguraMm, maiorPeca) + 2.0 * maiorPeca;

        // Works on a clone, so forcing window search does not change the caller's configuration
        // object.
        var config2 = (config ?? new ConfiguracaoDeNesting()).Clonar();
        config2.BuscaEmJanela = true;
        config = config2;

        IProgress<ProgressoNesting> repasse = progresso == null ? null : new RepasseDeFaixa(progresso);

        // O guarda do PCP: assim que alguma peça se posiciona além do limite, esta faixa não serve
        // e a tentativa é cancelada.
        CancellationTokenSource corte = null;
        VigiaDoLimite vigia = null;
        var cancelamentoInterno = cancelamento;
        if (limiteDeComprimentoMm.HasValue)
        {
            saida.LimiteDeComprimentoMm = limiteDeComprimentoMm;
            // Linked source: the caller's cancel still reaches the optimizer, and the guard can
            // cancel this run alone without touching the caller's token.
            corte = CancellationTokenSource.CreateLinkedTokenSource(cancelamento);
            // The guard fires only past the limit plus the 1 mm slack. A part that ends exactly on
            // the limit does not abort the attempt.
            vigia = new VigiaDoLimite(limiteDeComprimentoMm.Value + FolgaDoLimiteMm, corte, repasse);
            // The guard sits in front of the strip relay. It sees each report first, then forwards
            // it, so progress display keeps working while the limit is watched.
            repasse = vigia;
            cancelamentoInterno = corte.Token;
        }

        ResultadoNesting melhor = null;
        RetanguloChapa faixa = null;

        try
        {
            for (var tentativa = 1; tentativa <= MaximoDeTentativas; tentativa++)
            {
                faixa = new RetanguloChapa(larguraMm, comprimentoInicial);
                melhor = _otimizador.Encaixar(pecas, faixa, config, repasse, cancelamentoInterno);
                saida.Tentativas = tentativa;

                // Stops on cancel or once every part is placed. Otherwise the whole layout is
                // redone from scratch on a longer strip.
                if (melhor.Cancelado || melhor.NaoEncaixadas.Count == 0)
                {
                    break;
                }

                if (tentativa < MaximoDeTentativas)
                {
                    // Doubles only between attempts, so the returned strip is the one actually
                    // used. From 3000 mm the four attempts run at 3000, 6000, 12000 and 24000 mm.
                    comprimentoInicial *= 2.0;
                }
            }
        }
        finally
        {
            // Disposed after the loop, because every attempt shares the same linked source and
            // guard. Once the guard has fired, later attempts in this loop start already
            // cancelled.
            corte?.Dispose();
        }

        saida.Resultado = melhor;
        saida.Faixa = faixa;
        // The guard's cut and the caller's cancel both end the run through the same linked token.
        // The flag is set only when the guard fired and the caller did not cancel, so a user
        // cancel is never reported as hitting the limit.
        saida.InterrompidaNoLimite = vigia != null && vigia.Passou && !cancelamento.IsCancellationRequested;

        // No warning when cancelled, since leftover parts there come from the interruption, not
        // from the width.
        if (melhor.NaoEncaixadas.Count > 0 && !melhor.Cancelado)
        {
            saida.Avisos.Add(
                $"{melhor.NaoEncaixadas.Count} peça(s) não couberam na largura de {larguraMm:0} mm " +
                "em nenhum dos ângulos permitidos.");
        }

        Medir(saida);

        return saida;
    }

    /// <summary>Comprimento consumido, área das peças posicionadas e aproveitamento.</summary>
    private static void Medir(ResultadoEncaixeEmFaixa saida)
    {
        var resultado = saida.Resultado;
        var larguraMm = saida.LarguraMm;

        var ordenadaMaxima = 0.0;
        var areaDasPecas = 0.0;

        foreach (var posicao in resultado.Posicionadas)
        {
            // Length used is the highest Y of the rotated and shifted contours. It starts at 0, so
            // with no placed parts the length and efficiency are both 0.
            foreach (var ponto in posicao.Peca.Contorno.Rotacionar(posicao.AnguloGraus).Deslocar(posicao.DeltaX, posicao.DeltaY).Pontos)
            {
                if (ponto.Y > ordenadaMaxima)
                {
                    ordenadaMaxima = ponto.Y;
                }
            }

            areaDasPecas += posicao.Peca.Contorno.AreaAbsoluta();
        }

        saida.ComprimentoUsadoMm = ordenadaMaxima;
        saida.AreaDasPecasMm2 = areaDasPecas;
        // Example: width 1000 mm, length used 2000 mm, part area 1,500,000 mm² gives 0.75. The
        // zero guard avoids dividing by zero when nothing was placed.
        saida.Aproveitamento = ordenadaMaxima > 0.0 ? areaDasPecas / (larguraMm * ordenadaMaxima) : 0.0;
    }

    /// <summary>
    /// Repete o encaixe com ordens de entrada diferentes e fica com a melhor.
    ///
    /// Cada tentativa do plano (<see cref="Plano"/>) define duas coisas: em que ORDEM as peças
    /// entram e o CRITÉRIO que escolhe o ângulo entre elas. A melhor é a que deixa menos peças de
    /// fora e, no empate, a que usa menos comprimento.
    ///
    /// Determinístico: as variações de ordem usam semente fixa.
    /// </summary>
    /// <param name="tentativas">Quantas ordens tentar. Uma mantém o comportamento antigo.</param>
    /// <param name="tempoMaximo">Teto de tempo do conjunto; <c>null</c> não corta.</param>
    /// <param name="limiteDoPcpMm">
    /// Teto de crescimento da faixa (ver <see cref="Encaixar"/>). Cada tentativa é cortada no menor
    /// entre este limite e o comprimento da melhor tentativa completa até então.
    /// </param>
    /// <param name="somenteATentativa">
    /// Roda só a tentativa do plano com este nome e a devolve como escolha do usuário. Um nome fora
    /// do plano cai no caminho padrão.
    /// </param>
    public ResultadoEncaixeEmFaixa EncaixarMelhorDe(
        IReadOnlyList<PecaParaEncaixe> pecas,
        double larguraMm,
        ConfiguracaoDeNesting config,
        int tentativas,
        TimeSpan? tempoMaximo = null,
        Func<int, int, IProgress<ProgressoNesting>>? progressoDaTentativa = null,
        Action<int, int, ResultadoEncaixeEmFaixa, bool>? aoTerminarTentativa = null,
        CancellationToken cancelamento = default,
        double? limiteDoPcpMm = null,
        string? somenteATentativa = null)
    {
        config ??= new ConfiguracaoDeNesting();

        // Escolha do usuário: roda só a tentativa com esse nome.
        if (!string.IsNullOrWhiteSpace(somenteATentativa)
            && !config.ManterOrdemDasPecas
            && pecas != null
            && pecas.Count >= 2)
        {
            // The plan is built with at least 60 entries, so a variation name up to 60 is found
            // even when fewer attempts were requested.
            var tentativa = Plano(Math.Max(tentativas, 60))
                .FirstOrDefault(t => string.Equals(t.Nome, somenteATentativa, StringComparison.Ordinal));
            if (tentativa != null)
            {
                var repetida = config.Clonar();
                // The chosen order must reach the core unchanged, so reordering is turned off on a
                // clone.
                repetida.ManterOrdemDasPecas = true;
                repetida.CriterioEntreAngulos = tentativa.Criterio;

                var ordem = OrdemDaTentativa(pecas, tentativa.Ordem);
                // Runs without a length cap. The PCP limit is only recorded on the result below,
                // not enforced.
                var r = Encaixar(ordem, larguraMm, repetida,
                    progresso: progressoDaTentativa?.Invoke(1, 1),
                    cancelamento: cancelamento);
                r.OrdemEscolhida = tentativa.Nome;
                r.TentativasDeOrdem = 1;
                if (limiteDoPcpMm.HasValue)
                {
                    r.LimiteDeComprimentoMm = limiteDoPcpMm;
                }
                r.Avisos.Add(
                    $"Tentativa escolhida pelo usuário: \"{tentativa.Nome}\" " +
                    $"({r.ComprimentoUsadoMm.ToString("0", CultureInfo.InvariantCulture)} mm).");
                aoTerminarTentativa?.Invoke(1, 1, r, true);
                return r;
            }
            // Nome fora do plano: cai no caminho padrão abaixo.
        }

        // A single run when one attempt is asked, when the strategy fixes the order, or when fewer
        // than two parts make reordering pointless.
        if (tentativas <= 1 || config.ManterOrdemDasPecas || pecas is not { Count: >= 2 })
        {
            var unica = Encaixar(pecas, larguraMm, config, progressoDaTentativa?.Invoke(1, 1), cancelamento);
            unica.TentativasDeOrdem = 1;
            unica.OrdemEscolhida = config.ManterOrdemDasPecas ? "ordem da estratégia" : "maiores primeiro";
            aoTerminarTentativa?.Invoke(1, 1, unica, true);
            return unica;
        }

        var cronometro = Stopwatch.StartNew();
        ResultadoEncaixeEmFaixa melhor = null;
        var comprimentos = new List<string>();
        int concluidas = 0,
            interrompidasNoLimite = 0,
            interrompidasPelaMelhor = 0;

        // A tentativa interrompida no limite do PCP que encaixou mais área de peças. Fica de reserva:
        // o guarda do PCP aborta qualquer tentativa que passe do limite e, se TODAS passarem, uma
        // delas tem que sair refeita até o fim — a mais promissora.
        ResultadoEncaixeEmFaixa reservaInterrompida = null;
        List<PecaParaEncaixe> reservaOrdem = null;
        ConfiguracaoDeNesting reservaConfig = null;

        var plano = Plano(tentativas);

        for (var indice = 0; indice < plano.Count; indice++)
        {
            var tentativa = plano[indice];

            if (indice > 0 && cancelamento.IsCancellationRequested)
            {
                break;
            }

            // O teto de tempo não corta a primeira tentativa.
            if (indice > 0 && tempoMaximo.HasValue && cronometro.Elapsed >= tempoMaximo.Value)
            {
                break;
            }

            var ordem = OrdemDaTentativa(pecas, tentativa.Ordem);
            var configDaTentativa = config.Clonar();

            // A ordem é da tentativa: o core não a reordena de novo.
            configDaTentativa.ManterOrdemDasPecas = true;
            configDaTentativa.CriterioEntreAngulos = tentativa.Criterio;

            // Teto desta faixa: o PCP e, assim que há uma completa, a melhor ATÉ AGORA. É o que torna
            // baratas as tentativas seguintes quando uma anterior já encaixou bem.
            var limiteDaTentativa = LimiteDaTentativa(limiteDoPcpMm, melhor);

            var r = Encaixar(ordem, larguraMm, configDaTentativa,
                progresso: progressoDaTentativa?.Invoke(concluidas + 1, tentativas),
                cancelamento: cancelamento,
                limiteDeComprimentoMm: limiteDaTentativa);
            r.OrdemEscolhida = tentativa.Nome;
            concluidas++;

            if (r.InterrompidaNoLimite)
            {
                // Interrompida pela melhor quando o teto vinha dela, e não do PCP.
                r.InterrompidaPelaMelhor = melhor != null
                    && (!limiteDoPcpMm.HasValue
                        || limiteDaTentativa.Value < limiteDoPcpMm.Value - 1e-6);

                if (r.InterrompidaPelaMelhor)
                {
                    interrompidasPelaMelhor++;
                }
                else
                {
                    interrompidasNoLimite++;

                    // Only attempts cut by the PCP limit become the reserve. The one with the most
                    // placed part area wins, together with the exact order and configuration
                    // needed to redo it.
                    if (reservaInterrompida == null
                        || r.AreaDasPecasMm2 > reservaInterrompida.AreaDasPecasMm2)
                    {
                        reservaInterrompida = r;
                        reservaOrdem = ordem;
                        reservaConfig = configDaTentativa;
                    }
                }

                comprimentos.Add(">" + limiteDaTentativa.Value.ToString("0", CultureInfo.InvariantCulture));
                aoTerminarTentativa?.Invoke(concluidas, tentativas, r, false);

                // Counts toward the requested total even though it produced no usable result.
                if (concluidas < tentativas)
                {
                    continue;
                }
                break;
            }

            if (r.Resultado.Cancelado)
            {
                // A cancelled result is kept only if nothing better exists yet.
                melhor ??= r;
                aoTerminarTentativa?.Invoke(concluidas, tentativas, r, ReferenceEquals(melhor, r));
                break;
            }

            comprimentos.Add(r.ComprimentoUsadoMm.ToString("0", CultureInfo.InvariantCulture));

            // A cancelled earlier best is always replaced by a finished attempt.
            var novaMelhor = melhor == null || melhor.Resultado.Cancelado || MelhorQue(r, melhor);
            if (novaMelhor)
            {
                melhor = r;
            }

            aoTerminarTentativa?.Invoke(concluidas, tentativas, r, novaMelhor);

            if (concluidas >= tentativas)
            {
                break;
            }
        }

        // Se TUDO foi interrompido no limite do PCP, a melhor interrompida sai refeita sem limite.
        var semEncaixeNoLimite = false;

        // Reached only when every finished attempt was cut by the PCP limit. The reserve is redone
        // with no limit so that a full layout is returned. On cancel it is returned as cut.
        if (melhor == null && reservaInterrompida != null)
        {
            if (cancelamento.IsCancellationRequested)
            {
                // Cancelado: fica a interrompida como está.
                melhor = reservaInterrompida;
            }
            else
            {
                var refeita = Encaixar(reservaOrdem, larguraMm, reservaConfig,
                    progresso: progressoDaTentativa?.Invoke(concluidas, tentativas),
                    cancelamento: cancelamento,
                    limiteDeComprimentoMm: null);
                refeita.OrdemEscolhida = reservaInterrompida.OrdemEscolhida;
                refeita.LimiteDeComprimentoMm = limiteDoPcpMm;
                // Marks that nothing fit within the limit, only when the redo actually finished.
                semEncaixeNoLimite = !refeita.Resultado.Cancelado;
                aoTerminarTentativa?.Invoke(concluidas, tentativas, refeita, true);
                melhor = refeita;
            }
        }

        // Nothing usable, for example when the first attempt was cancelled before producing a
        // result. Falls back to one plain run with the caller's configuration.
        if (melhor == null)
        {
            return Encaixar(pecas, larguraMm, config,
                progresso: progressoDaTentativa?.Invoke(1, 1),
                cancelamento: cancelamento);
        }

        melhor.TentativasDeOrdem = concluidas;
        melhor.InterrompidasNoLimitePcp = interrompidasNoLimite;
        melhor.InterrompidasPelaMelhor = interrompidasPelaMelhor;
        melhor.NenhumaDentroDoLimite = semEncaixeNoLimite;
        // Sempre, mesmo quando nenhuma tentativa foi interrompida.
        if (limiteDoPcpMm.HasValue)
        {
            melhor.LimiteDeComprimentoMm = limiteDoPcpMm;
        }

        if (concluidas > 1 && !melhor.Resultado.Cancelado)
        {
            var partes = "";
            if (interrompidasNoLimite > 0)
            {
                partes +=
                    $"; {interrompidasNoLimite} interrompida(s) ao passar do limite do PCP " +
                    $"({limiteDoPcpMm!.Value.ToString("0", CultureInfo.InvariantCulture)} mm)";
            }
            if (interrompidasPelaMelhor > 0)
            {
                partes += $"; {interrompidasPelaMelhor} interrompida(s) por já passarem da melhor";
            }

            melhor.Avisos.Add(semEncaixeNoLimite
                ? $"Nenhuma das {concluidas} tentativas coube no limite do PCP " +
                  $"({limiteDoPcpMm!.Value.ToString("0", CultureInfo.InvariantCulture)} mm): " +
                  $"refeita até o fim a mais promissora, \"{melhor.OrdemEscolhida}\" " +
                  $"({melhor.ComprimentoUsadoMm.ToString("0", CultureInfo.InvariantCulture)} mm)."
                : $"Melhor de {concluidas} tentativas ({string.Join(" / ", comprimentos)} mm): " +
                  $"\"{melhor.OrdemEscolhida}\"{partes}.");
        }

        return melhor;
    }

    /// <summary>
    /// O limite efetivo de uma tentativa: o do PCP e, assim que já há uma solução completa, o comprimento
    /// dela — nada do que a tentativa em curso faça além disso pode ser melhor.
    /// </summary>
    private static double? LimiteDaTentativa(double? limiteDoPcpMm, ResultadoEncaixeEmFaixa melhor)
    {
        var limite = limiteDoPcpMm;
        // Only a complete, non-cancelled solution with positive length tightens the limit. A
        // partial one could be shorter simply because parts were left out.
        if (melhor is { Resultado.Cancelado: false, Resultado.NaoEncaixadas.Count: 0 }
            && melhor.ComprimentoUsadoMm > 0)
        {
            limite = limite is { } lim ? Math.Min(lim, melhor.ComprimentoUsadoMm) : melhor.ComprimentoUsadoMm;
        }
        return limite;
    }

    /// <summary>
    /// Cada ordem acompanha um critério de escolha de ângulo: na mesma ordem, mudar o critério vira uma
    /// tentativa nova.
    /// </summary>
    private static List<Tentativa> Plano(int tentativas)
    {
        var plano = new List<Tentativa>
        {
            new() { Nome = "maiores primeiro", Ordem = 0 },
            new() { Nome = "mais altas primeiro", Ordem = 1 },
            new() { Nome = "mais altas primeiro, pelo centro", Ordem = 1, Criterio = 1 },
            new() { Nome = "maiores primeiro, pelo centro", Ordem = 0, Criterio = 1 },
            new() { Nome = "maior dimensão primeiro", Ordem = 2 },
            new() { Nome = "maior caixa primeiro", Ordem = 3 }
        };

        // Depois das seis fixas, variações de "maiores primeiro" com trocas locais de semente fixa.
        var extras = 0;
        while (plano.Count < tentativas)
        {
            // Order numbers start at 4, so every variation takes the seeded-shuffle path in
            // OrdemDaTentativa. The first one is k = 4.
            plano.Add(new Tentativa { Nome = $"maiores primeiro, variação {1 + extras}", Ordem = 3 + 1 + extras });
            extras++;
        }

        return plano;
    }

    /// <summary>Os nomes das primeiras tentativas do plano.</summary>
    public static IReadOnlyList<string> NomesDasTentativas(int tentativas) =>
        Plano(Math.Max(1, tentativas)).Take(Math.Max(1, tentativas)).Select(t => t.Nome).ToList();

    /// <summary>Se o nome dado é o de uma tentativa do plano.</summary>
    public static bool EhTentativaDoPlano(string nome) =>
        !string.IsNullOrWhiteSpace(nome) && Plano(60).Any(x => string.Equals(x.Nome, nome, StringComparison.Ordinal));

    /// <summary>A ordem de uma tentativa do plano, dado o nome dela, e o critério entre ângulos. <c>null</c> se não existir.</summary>
    public static List<PecaParaEncaixe> OrdemDaTentativaPeloNome(
        IReadOnlyList<PecaParaEncaixe> pecas,
        string nome,
        out int criterio)
    {
        criterio = 0;
        var tentativa = Plano(60).FirstOrDefault(x => string.Equals(x.Nome, nome, StringComparison.Ordinal));
        if (tentativa == null)
        {
            return null;
        }
        criterio = tentativa.Criterio;
        return OrdemDaTentativa(pecas, tentativa.Ordem);
    }

    /// <summary>
    /// Menos peças de fora ganha; no empate, menos comprimento usado.
    /// </summary>
    private static bool MelhorQue(ResultadoEncaixeEmFaixa a, ResultadoEncaixeEmFaixa b)
    {
        var sobraA = a.Resultado.NaoEncaixadas.Count;
        var sobraB = b.Resultado.NaoEncaixadas.Count;

        if (sobraA != sobraB)
        {
            return sobraA < sobraB;
        }

        // The 1e-6 tolerance keeps the earlier result on a tie in length.
        return a.ComprimentoUsadoMm < b.ComprimentoUsadoMm - 1e-6;
    }

    /// <summary>
    /// A mesma coleção, na ordem da tentativa <paramref name="k"/>: 0 por área, 1 mais altas, 2 maior
    /// dimensão, 3 maior caixa — as três últimas com desempate por área, sempre de maior para menor.
    /// Acima de 3, maiores primeiro com trocas locais de semente fixa.
    /// </summary>
    public static List<PecaParaEncaixe> OrdemDaTentativa(IReadOnlyList<PecaParaEncaixe> pecas, int k)
    {
        // Measures are cached per contour, so the sort keys are computed once per contour instead
        // of on every comparison.
        var mm2 = new Dictionary<AnelPoligonal, double[]>();
        System.Func<PecaParaEncaixe, double[]> medidas = p =>
        {
            if (mm2.TryGetValue(p.Contorno, out var m)) return m;

            var pts = p.Contorno.Pontos;
            var minX = pts.Min(q => q.X);
            var maxX = pts.Max(q => q.X);
            var minY = pts.Min(q => q.Y);
            var maxY = pts.Max(q => q.Y);

            m = new[]
            {
                p.Contorno.AreaAbsoluta(),
                maxY - minY, // mais alta
                Math.Max(maxX - minX, maxY - minY), // maior dimensão
                (maxX - minX) * (maxY - minY) // área da caixa
            };

            mm2[p.Contorno] = m;
            return m;
        };

        switch (k)
        {
            case 0:
                return pecas.OrderByDescending(p => medidas(p)[0]).ToList();
            case 1:
                return pecas.OrderByDescending(p => medidas(p)[1]).ThenByDescending(p => medidas(p)[0]).ToList();
            case 2:
                return pecas.OrderByDescending(p => medidas(p)[2]).ThenByDescending(p => medidas(p)[0]).ToList();
            case 3:
                return pecas.OrderByDescending(p => medidas(p)[3]).ThenByDescending(p => medidas(p)[0]).ToList();
        }

        var ordenadas = pecas.OrderByDescending(p => medidas(p)[0]).ToList();
        // The seed depends only on k, so the same k always gives the same order for the same
        // input.
        var prng = new Random(7919 * k);

        for (var i = 0; i < ordenadas.Count; i++)
        {
            // Each position swaps with one of the next five at most, clamped at the end. The order
            // stays close to largest first.
            var j = Math.Min(ordenadas.Count - 1, i + prng.Next(0, 6));
            (ordenadas[i], ordenadas[j]) = (ordenadas[j], ordenadas[i]);
        }

        return ordenadas;
    }

    private static double MaiorDimensao(AnelPoligonal anel)
    {
        if (anel.Pontos.Count == 0)
        {
            return 0;
        }

        var minX = anel.Pontos.Min(p => p.X);
        var maxX = anel.Pontos.Max(p => p.X);
        var minY = anel.Pontos.Min(p => p.Y);
        var maxY = anel.Pontos.Max(p => p.Y);

        // The bounding-box diagonal, which is the largest extent the part can reach under any
        // rotation. An empty contour gives 0.
        return Math.Sqrt((maxX - minX) * (maxX - minX) + (maxY - minY) * (maxY - minY));
    }

    /// <summary>
    /// Fica no caminho do progresso para saber se as peças COLOCADAS já passaram do limite. A primeira
    /// que passa manda o cancelamento, em vez de o motor seguir posicionando peça após peça numa faixa
    /// que já não serve.
    /// </summary>
    private sealed class VigiaDoLimite : IProgress<ProgressoNesting>
    {
        private readonly double _limiteMm;
        private readonly CancellationTokenSource _corte;
        private readonly IProgress<ProgressoNesting> _destino;

        public bool Passou { get; private set; }

        public VigiaDoLimite(double limiteMm, CancellationTokenSource corte, IProgress<ProgressoNesting> destino)
        {
            _limiteMm = limiteMm;
            _corte = corte;
            _destino = destino;
        }

        public void Report(ProgressoNesting valor)
        {
            // Only placed parts with a final contour are checked. After the first crossing,
            // checking stops, but reports are still forwarded.
            if (!Passou && valor is { Etapa: EtapaDoNesting.Colocada, ContornoFinal: { } contorno })
            {
                foreach (var p in contorno.Pontos)
                {
                    if (p.Y > _limiteMm)
                    {
                        Passou = true;
                        _corte.Cancel();
                        break;
                    }
                }
            }

            _destino?.Report(valor);
        }
    }

    private class Tentativa
    {
        public string Nome;
        public int Ordem;
        public int Criterio;
    }

    /// <summary>
    /// Repassa o progresso da tentativa ao destino, convertido para a faixa.
    /// </summary>
    private sealed class RepasseDeFaixa : IProgress<ProgressoNesting>
    {
        private readonly IProgress<ProgressoNesting> _destino;

        public RepasseDeFaixa(IProgress<ProgressoNesting> destino) => _destino = destino;

        /// <summary>
        /// Each report is converted to strip form before it reaches the destination.
        /// </summary>
        public void Report(ProgressoNesting valor) => _destino.Report(valor.ComoFaixa());
    }
}
}
