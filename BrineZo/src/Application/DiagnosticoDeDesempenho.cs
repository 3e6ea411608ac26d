/*
 * Collects performance and quality counters for the nesting from parallel workers and turns them
 * into a text report. Plain counters are bumped with Interlocked, so callers inside parallel loops
 * need no lock. Double maxima, the names of the worst pairs and the per-piece list are guarded by
 * one lock object. To measure a piece search, take a snapshot with TirarFoto before it and pass
 * that snapshot to RegistrarPeca after it; RegistrarPeca subtracts it from a fresh snapshot.
 * GerarRelatorio holds the same lock while it reads, so it can run while workers are still
 * reporting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

using BrineZo.Domain;

namespace BrineZo.Application
{
    /// <summary>
    /// Contadores de desempenho do nesting: caches, tempos do NFP, filtros por caixa, furos,
    /// sobreposições e o registro peça a peça. São alimentados de dentro do Parallel.For e do
    /// AsParallel, então cada contador é somado com Interlocked e o que não é um número só fica
    /// sob trava. <see cref="GerarRelatorio"/> monta o relatório técnico em texto.
    /// </summary>
    public class DiagnosticoDeDesempenho
    {
        /// <summary>
        /// Acima disto o registro peça a peça deixa de guardar linhas e só conta as que ficaram
        /// de fora (a busca otimizada pode montar milhares de vezes).
        /// </summary>
        public const int MaximoDePecasRegistradas = 5000;

        /// <summary>
        /// The single lock for every double maximum, every pair string, the multi-field updates of
        /// the final checks and the per-piece list. Counters changed only through Interlocked never
        /// take it.
        /// </summary>
        private readonly object _trava = new object();

        // Chapas e rotações.
        private long _chapas;
        /// <summary>
        /// Adds the quantity passed on each call, so it holds a sum across calls, not a count of
        /// calls.
        /// </summary>
        private long _rotacoesTestadas;
        private long _buscasEmJanela;
        /// <summary>
        /// Incremented only together with _buscasEmJanela, so it never exceeds it.
        /// </summary>
        private long _buscasEmJanelaQueCairamParaACompleta;

        // Caches.
        private long _cacheNfpAcertos;
        /// <summary>
        /// A cache miss. TirarFoto and the report treat each miss as an NFP that was actually
        /// computed.
        /// </summary>
        private long _cacheNfpFalhas;
        private long _cacheChapaAcertos;
        private long _cacheChapaFalhas;
        private long _cacheFuroAcertos;
        private long _cacheFuroFalhas;

        // Tempos (ticks do Stopwatch).
        private long _ticksNfpPecaPeca;
        /// <summary>
        /// Raw Stopwatch ticks. They are converted to seconds only in the report, through Tempo.
        /// </summary>
        private long _ticksErosaoChapa;
        private long _ticksErosaoFuro;
        private long _ticksSubtrair;
        /// <summary>
        /// Counts RegistrarSubtrair calls, while _ticksSubtrair sums the time of those same calls.
        /// </summary>
        private long _subtracoes;

        // Partes da geometria do NFP.
        private long _ticksGeometriaTotal;
        private long _ticksInflar;
        private long _ticksMinkowski;
        private long _ticksUnion;
        private long _pontosEstacionarias;
        private long _pontosMoveis;
        private long _pontosMoveisComEspacamento;
        private long _fragmentosMinkowski;
        private long _verticesDosNfps;
        /// <summary>
        /// A running maximum kept by the compare-exchange loop in RegistrarGeometriaNfp. It starts
        /// at 0, so the first NFP with any vertices replaces it.
        /// </summary>
        private long _maiorNfpEmVertices;

        // Filtros por caixa.
        private long _filtroDeCaixaDescartadas;
        private long _filtroDeCaixaMantidas;

        // Furos.
        private long _furosDisponibilizados;
        private long _pecasEncaixadasEmFuro;
        private long _filtroDeCaixaFuroPodeCaber;
        private long _filtroDeCaixaFuroNaoCabe;
        private long _erosaoFuroComArea;
        private long _erosaoFuroVazia;
        private long _rejeitadosPorOutraPecaNoFuro;
        private long _verificacoesExatasCavidade;
        private long _verificacoesExatasRecusadas;
        private long _ticksVerificacaoExataCavidade;
        private long _comparacoesDiretasNaBuscaDeCavidade;
        private long _sobreposicoesNaBuscaDeCavidade;
        /// <summary>
        /// Interlocked offers no atomic maximum for doubles here, so this maximum and its count
        /// change only under _trava.
        /// </summary>
        private double _maiorSobreposicaoNaBuscaDeCavidade;
        private long _sobreposicoesExcluidasPeloFiltroDeCaixa;
        private double _maiorSobreposicaoExcluidaPeloFiltroDeCaixa;

        // Sobreposições (sob a trava).
        private long _sobreposicoesNoAceite;
        private double _maiorSobreposicaoNoAceite;
        /// <summary>
        /// The "A × B" text of the pair that set the current maximum. It stays null until an area
        /// above zero is recorded.
        /// </summary>
        private string _paresDaMaiorSobreposicaoNoAceite;
        private long _verificacoesPosEncaixe;
        private long _sobreposicoesPosEncaixe;
        private double _maiorSobreposicaoPosEncaixe;
        private string _parDaMaiorSobreposicaoPosEncaixe;
        /// <summary>
        /// These buckets, with the two below, are sums of the counts each final check passes in.
        /// The report prints same-hole and different-holes as a breakdown of "ambas em furo".
        /// </summary>
        private long _posEncaixeAmbasEmFuro;
        private long _posEncaixeUmaEmFuro;
        private long _posEncaixeNenhumaEmFuro;
        private long _posEncaixeMesmoFuro;
        private long _posEncaixeFurosDiferentes;
        private long _verificacoesDeFuros;
        private long _sobreposicoesDeFuros;
        private double _maiorSobreposicaoDeFuros;
        private string _parDaMaiorSobreposicaoDeFuros;
        private long _furosMesmoDono;
        private long _furosDonosDiferentes;
        private double _maiorSobreposicaoDeDonos;
        private long _donosSobrepostosAlemDoFuro;

        // Peça a peça (sob a trava).
        private readonly List<RegistroDePeca> _pecas = new List<RegistroDePeca>();
        /// <summary>
        /// Counts RegistrarPeca calls that arrived after the list reached MaximoDePecasRegistradas.
        /// The report prints it as a trailing line.
        /// </summary>
        private long _pecasForaDoRegistro;

        /// <summary>
        /// Os contadores que mudam durante a busca de uma peça, num instante. A diferença entre
        /// duas fotos é o que aquela busca consumiu.
        /// </summary>
        public struct FotoDosContadores
        {
            /// <summary>
            /// Copied from _cacheNfpFalhas, because a miss means the NFP was computed.
            /// </summary>
            public long NfpsCalculados;
            public long NfpsDoCache;
            public long Subtracoes;
            public long DescartadasPelaCaixa;
        }

        /// <summary>
        /// Each field is read with Interlocked.Read, which gives an untorn 64-bit value. The four
        /// reads are separate, though, so the snapshot is not one atomic instant across all fields.
        /// </summary>
        public FotoDosContadores TirarFoto()
        {
            return new FotoDosContadores
            {
                NfpsCalculados = Interlocked.Read(ref _cacheNfpFalhas),
                NfpsDoCache = Interlocked.Read(ref _cacheNfpAcertos),
                Subtracoes = Interlocked.Read(ref _subtracoes),
                DescartadasPelaCaixa = Interlocked.Read(ref _filtroDeCaixaDescartadas),
            };
        }

        // -------------------- chapas, rotações e janela --------------------

        /// <summary>Marca o começo do encaixe de uma chapa (ou de uma tentativa de faixa).</summary>
        public void IniciarChapa() => Interlocked.Increment(ref _chapas);

        /// <summary>
        /// Adds rather than increments: calling with 8 and then 4 leaves 12 in the total.
        /// </summary>
        public void RegistrarRotacoesTestadas(int quantidade) => Interlocked.Add(ref _rotacoesTestadas, quantidade);

        public void RegistrarBuscaEmJanela(bool caiuParaBuscaCompleta)
        {
            Interlocked.Increment(ref _buscasEmJanela);
            if (caiuParaBuscaCompleta) Interlocked.Increment(ref _buscasEmJanelaQueCairamParaACompleta);
        }

        // -------------------- caches --------------------

        public void RegistrarCacheNfp(bool acertou) => Interlocked.Increment(ref acertou ? ref _cacheNfpAcertos : ref _cacheNfpFalhas);

        /// <summary>
        /// The ref conditional picks which field Interlocked increments: true hits the hits field,
        /// false the misses field.
        /// </summary>
        public void RegistrarCacheChapa(bool acertou) => Interlocked.Increment(ref acertou ? ref _cacheChapaAcertos : ref _cacheChapaFalhas);

        public void RegistrarCacheFuro(bool acertou) => Interlocked.Increment(ref acertou ? ref _cacheFuroAcertos : ref _cacheFuroFalhas);

        // -------------------- tempos --------------------

        public void RegistrarNfpPecaPeca(long ticks) => Interlocked.Add(ref _ticksNfpPecaPeca, ticks);

        /// <summary>
        /// As partes do cálculo de um NFP peça-peça: tempo total, inflar, soma de Minkowski e
        /// união, pontos de entrada, fragmentos da soma e vértices do resultado.
        /// </summary>
        public void RegistrarGeometriaNfp(
            long ticksTotal, long ticksInflar, long ticksMinkowski, long ticksUnion,
            int pontosEstacionaria, int pontosMovel, int pontosMovelComEspacamento,
            int fragmentosMinkowski, int verticesDoResultado)
        {
            // Each part is summed on its own. The parts need not add up to ticksTotal, and the
            // report prints them beside the measured total.
            Interlocked.Add(ref _ticksGeometriaTotal, ticksTotal);
            Interlocked.Add(ref _ticksInflar, ticksInflar);
            Interlocked.Add(ref _ticksMinkowski, ticksMinkowski);
            Interlocked.Add(ref _ticksUnion, ticksUnion);
            Interlocked.Add(ref _pontosEstacionarias, pontosEstacionaria);
            Interlocked.Add(ref _pontosMoveis, pontosMovel);
            Interlocked.Add(ref _pontosMoveisComEspacamento, pontosMovelComEspacamento);
            Interlocked.Add(ref _fragmentosMinkowski, fragmentosMinkowski);
            Interlocked.Add(ref _verticesDosNfps, verticesDoResultado);
            // O maior só sobe: troca enquanto o valor visto ainda for menor.
            long atual;
            // Lock-free maximum. Suppose the field holds 120 and this call brings 150: the loop
            // reads 120, sees 150 > 120, and CompareExchange writes 150 only if the field still
            // holds 120. If another thread wrote 200 first, the exchange returns 200 and the loop
            // re-reads it. Then 150 > 200 fails and the loop ends, leaving 200.
            while (verticesDoResultado > (atual = Interlocked.Read(ref _maiorNfpEmVertices))
                   && Interlocked.CompareExchange(ref _maiorNfpEmVertices, verticesDoResultado, atual) != atual)
            {
            }
        }

        public void RegistrarErosaoChapa(long ticks) => Interlocked.Add(ref _ticksErosaoChapa, ticks);

        public void RegistrarErosaoFuro(long ticks) => Interlocked.Add(ref _ticksErosaoFuro, ticks);

        public void RegistrarSubtrair(long ticks)
        {
            // The count and the time are two separate atomic steps. A snapshot taken between them
            // sees the new count without its time.
            Interlocked.Increment(ref _subtracoes);
            Interlocked.Add(ref _ticksSubtrair, ticks);
        }

        // -------------------- filtros por caixa --------------------

        /// <summary>Uma peça já posicionada descartada (true) ou mantida (false) pelo filtro de caixa.</summary>
        public void RegistrarFiltroDeCaixa(bool descartada) =>
            Interlocked.Increment(ref descartada ? ref _filtroDeCaixaDescartadas : ref _filtroDeCaixaMantidas);

        // -------------------- furos --------------------

        public void RegistrarFuroDisponibilizado() => Interlocked.Increment(ref _furosDisponibilizados);

        public void RegistrarPecaEncaixadaEmFuro() => Interlocked.Increment(ref _pecasEncaixadasEmFuro);

        /// <summary>
        /// True counts a hole the size filter says the piece may fit in; false counts a hole it
        /// cannot fit.
        /// </summary>
        public void RegistrarFiltroDeCaixaFuro(bool podeCaber) =>
            Interlocked.Increment(ref podeCaber ? ref _filtroDeCaixaFuroPodeCaber : ref _filtroDeCaixaFuroNaoCabe);

        public void RegistrarErosaoFuroResultado(bool comArea) =>
            Interlocked.Increment(ref comArea ? ref _erosaoFuroComArea : ref _erosaoFuroVazia);

        public void RegistrarRejeitadoPorOutraPecaNoFuro() => Interlocked.Increment(ref _rejeitadosPorOutraPecaNoFuro);

        public void RegistrarVerificacaoExataCavidade(long ticks, bool cabe)
        {
            Interlocked.Increment(ref _verificacoesExatasCavidade);
            Interlocked.Add(ref _ticksVerificacaoExataCavidade, ticks);
            // Refusals are a subset of the checks recorded by the same calls. The time covers
            // accepted and refused checks alike.
            if (!cabe) Interlocked.Increment(ref _verificacoesExatasRecusadas);
        }

        public void RegistrarComparacaoDiretaNaBuscaDeCavidade() => Interlocked.Increment(ref _comparacoesDiretasNaBuscaDeCavidade);

        public void RegistrarSobreposicaoNaBuscaDeCavidade(double area)
        {
            // The count and the maximum change together. The lock keeps them consistent for the
            // report, which reads them under the same lock.
            lock (_trava)
            {
                _sobreposicoesNaBuscaDeCavidade++;
                // Strict greater-than: equal or smaller areas, including zero and negative ones,
                // leave the maximum unchanged.
                if (area > _maiorSobreposicaoNaBuscaDeCavidade) _maiorSobreposicaoNaBuscaDeCavidade = area;
            }
        }

        public void RegistrarSobreposicaoExcluidaPeloFiltroDeCaixa(double area)
        {
            lock (_trava)
            {
                _sobreposicoesExcluidasPeloFiltroDeCaixa++;
                if (area > _maiorSobreposicaoExcluidaPeloFiltroDeCaixa) _maiorSobreposicaoExcluidaPeloFiltroDeCaixa = area;
            }
        }

        // -------------------- sobreposições --------------------

        /// <summary>Uma peça que, ao ser aceita, sobrepôs outra já posicionada.</summary>
        public void RegistrarSobreposicaoNoAceite(double area, string nomeNovo, string nomeExistente)
        {
            lock (_trava)
            {
                // The count always rises. GuardarMaior replaces the area and pair only when this
                // area is strictly larger.
                _sobreposicoesNoAceite++;
                GuardarMaior(area, nomeNovo, nomeExistente, ref _maiorSobreposicaoNoAceite, ref _paresDaMaiorSobreposicaoNoAceite);
            }
        }

        /// <summary>A verificação final de sobreposição entre todas as peças de uma chapa.</summary>
        public void RegistrarVerificacaoPosEncaixe(
            int totalSobreposicoes, double maiorArea, string nomeA, string nomeB,
            int ambasEmFuro, int umaEmFuro, int nenhumaEmFuro, int mesmoFuro, int furosDiferentes)
        {
            lock (_trava)
            {
                _verificacoesPosEncaixe++;
                // Totals from one sheet's final check are added in. The maximum and its pair come
                // from whichever call reported the largest area.
                _sobreposicoesPosEncaixe += totalSobreposicoes;
                GuardarMaior(maiorArea, nomeA, nomeB, ref _maiorSobreposicaoPosEncaixe, ref _parDaMaiorSobreposicaoPosEncaixe);
                _posEncaixeAmbasEmFuro += ambasEmFuro;
                _posEncaixeUmaEmFuro += umaEmFuro;
                _posEncaixeNenhumaEmFuro += nenhumaEmFuro;
                _posEncaixeMesmoFuro += mesmoFuro;
                _posEncaixeFurosDiferentes += furosDiferentes;
            }
        }

        /// <summary>A verificação final de sobreposição entre os furos disponibilizados.</summary>
        public void RegistrarVerificacaoDeFuros(
            int totalSobreposicoes, double maiorArea, string nomeA, string nomeB,
            int mesmoDono, int donosDiferentes, double maiorSobreposicaoDonos, int donosSobrepostosAlemDoFuro)
        {
            lock (_trava)
            {
                _verificacoesDeFuros++;
                _sobreposicoesDeFuros += totalSobreposicoes;
                GuardarMaior(maiorArea, nomeA, nomeB, ref _maiorSobreposicaoDeFuros, ref _parDaMaiorSobreposicaoDeFuros);
                _furosMesmoDono += mesmoDono;
                _furosDonosDiferentes += donosDiferentes;
                // Unlike the maximum above, this one keeps no pair names.
                if (maiorSobreposicaoDonos > _maiorSobreposicaoDeDonos) _maiorSobreposicaoDeDonos = maiorSobreposicaoDonos;
                _donosSobrepostosAlemDoFuro += donosSobrepostosAlemDoFuro;
            }
        }

        /// <summary>Sob a trava: guarda a área e o par quando ela passa da maior já vista.</summary>
        private static void GuardarMaior(double area, string nomeA, string nomeB, ref double maior, ref string par)
        {
            // Ties keep the pair seen first. Because maior starts at 0, an area of 0 never sets a
            // pair.
            if (area > maior)
            {
                maior = area;
                // With nomeA "P1" and nomeB "P2" the stored text is "P1 × P2". A null name becomes
                // empty in the concatenation.
                par = nomeA + " × " + nomeB;
            }
        }

        // -------------------- peça a peça --------------------

        /// <summary>
        /// Registra o fim da busca de uma peça: se entrou, em que ângulo, se num furo, o tempo e
        /// o que a busca consumiu desde a foto <paramref name="antes"/>.
        /// </summary>
        public void RegistrarPeca(
            PecaParaEncaixe peca, bool colocada, double angulo, bool emFuro,
            FotoDosContadores antes, double segundos, IReadOnlyList<double> angulos)
        {
            // The later snapshot is taken before the lock, so the consumed counts are worked out
            // without holding it.
            FotoDosContadores depois = TirarFoto();
            // Chapa is the sheet counter at this moment, that is, how many IniciarChapa calls
            // happened so far. The consumed counts are differences: 40 computed NFPs in antes and
            // 47 now give NfpsCalculados 7. The counters are shared, so increments from other
            // threads in that interval are included too. A null piece, contour or hole list gives
            // a null name and zero counts.
            var registro = new RegistroDePeca
            {
                Chapa = Interlocked.Read(ref _chapas),
                Nome = peca?.NomeParaLog,
                Pontos = peca?.Contorno?.Pontos.Count ?? 0,
                Furos = peca?.Furos?.Count ?? 0,
                Regra = peca?.Regra?.Descrever(),
                Colocada = colocada,
                Angulo = angulo,
                EmFuro = emFuro,
                Segundos = segundos,
                Angulos = angulos?.Count ?? 0,
                NfpsCalculados = depois.NfpsCalculados - antes.NfpsCalculados,
                NfpsDoCache = depois.NfpsDoCache - antes.NfpsDoCache,
                Subtracoes = depois.Subtracoes - antes.Subtracoes,
                DescartadasPelaCaixa = depois.DescartadasPelaCaixa - antes.DescartadasPelaCaixa,
            };
            lock (_trava)
            {
                // With the limit of 5000, the first 5000 calls are stored in arrival order. From
                // the 5001st call on, only the overflow count rises.
                if (_pecas.Count < MaximoDePecasRegistradas) _pecas.Add(registro);
                else _pecasForaDoRegistro++;
            }
        }

        // -------------------- relatório --------------------

        /// <summary>
        /// O relatório técnico completo, em texto: desempenho (caches e tempos), filtros, furos,
        /// sobreposições e a lista peça a peça.
        /// </summary>
        public string GerarRelatorio()
        {
            // The invariant culture makes every number use a dot as the decimal separator,
            // whatever the machine's locale.
            CultureInfo c = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            // The whole report is built under the lock. Locked maxima, pair strings and the
            // per-piece list are therefore read in one consistent state while workers may keep
            // adding.
            lock (_trava)
            {
                sb.AppendLine("--- Desempenho ---");
                sb.AppendLine(string.Format(c, "Chapas/tentativas encaixadas: {0}. Rotações testadas por peça (somadas por chapa): {1}.",
                    _chapas, _rotacoesTestadas));
                // Computed NFPs are the cache misses. For example, 30 hits and 10 misses print "10
                // calculado(s), 30 do cache (75% de acerto)".
                sb.AppendLine(string.Format(c, "NFP peça-peça: {0} calculado(s), {1} do cache ({2}), {3} no cálculo.",
                    _cacheNfpFalhas, _cacheNfpAcertos, Taxa(_cacheNfpAcertos, _cacheNfpFalhas), Tempo(_ticksNfpPecaPeca)));
                sb.AppendLine(string.Format(c, "  partes: inflar {0}, Minkowski {1}, união {2} (total medido {3}).",
                    Tempo(_ticksInflar), Tempo(_ticksMinkowski), Tempo(_ticksUnion), Tempo(_ticksGeometriaTotal)));
                sb.AppendLine(string.Format(c, "  pontos: {0} estacionária(s), {1} móvel(is), {2} móvel(is) com espaçamento; {3} fragmento(s) de Minkowski; {4} vértice(s) de NFP (maior: {5}).",
                    _pontosEstacionarias, _pontosMoveis, _pontosMoveisComEspacamento, _fragmentosMinkowski, _verticesDosNfps, _maiorNfpEmVertices));
                sb.AppendLine(string.Format(c, "Área útil na chapa: {0} erosão(ões), {1} do cache ({2}), {3}.",
                    _cacheChapaFalhas, _cacheChapaAcertos, Taxa(_cacheChapaAcertos, _cacheChapaFalhas), Tempo(_ticksErosaoChapa)));
                sb.AppendLine(string.Format(c, "Área útil nos furos: {0} erosão(ões), {1} do cache ({2}), {3}.",
                    _cacheFuroFalhas, _cacheFuroAcertos, Taxa(_cacheFuroAcertos, _cacheFuroFalhas), Tempo(_ticksErosaoFuro)));
                sb.AppendLine(string.Format(c, "Subtrações de regiões: {0}, {1}.", _subtracoes, Tempo(_ticksSubtrair)));
                sb.AppendLine(string.Format(c, "Filtro de caixa: {0} peça(s) posicionada(s) descartada(s), {1} mantida(s) para o NFP.",
                    _filtroDeCaixaDescartadas, _filtroDeCaixaMantidas));
                // The window-search line appears only when at least one window search was
                // recorded.
                if (_buscasEmJanela > 0)
                    sb.AppendLine(string.Format(c, "Busca em janela: {0} vez(es), {1} caiu(caíram) para a busca completa.",
                        _buscasEmJanela, _buscasEmJanelaQueCairamParaACompleta));
                sb.AppendLine();

                sb.AppendLine("--- Furos ---");
                sb.AppendLine(string.Format(c, "Furos disponibilizados: {0}. Peças encaixadas em furos: {1}.",
                    _furosDisponibilizados, _pecasEncaixadasEmFuro));
                sb.AppendLine(string.Format(c, "Filtro de tamanho: {0} pode(m) caber, {1} não cabe(m). Erosão no furo: {2} com área, {3} vazia(s).",
                    _filtroDeCaixaFuroPodeCaber, _filtroDeCaixaFuroNaoCabe, _erosaoFuroComArea, _erosaoFuroVazia));
                sb.AppendLine(string.Format(c, "Rejeitadas por outra peça no furo: {0}. Verificação exata: {1} ({2} recusada(s)), {3}.",
                    _rejeitadosPorOutraPecaNoFuro, _verificacoesExatasCavidade, _verificacoesExatasRecusadas, Tempo(_ticksVerificacaoExataCavidade)));
                sb.AppendLine(string.Format(c, "Comparações diretas na busca de cavidade: {0}; sobreposições achadas: {1} (maior {2:0.####} mm²); fora do filtro de caixa: {3} (maior {4:0.####} mm²).",
                    _comparacoesDiretasNaBuscaDeCavidade, _sobreposicoesNaBuscaDeCavidade, _maiorSobreposicaoNaBuscaDeCavidade,
                    _sobreposicoesExcluidasPeloFiltroDeCaixa, _maiorSobreposicaoExcluidaPeloFiltroDeCaixa));
                // The hole-overlap line is skipped until RegistrarVerificacaoDeFuros has run at
                // least once. The pair is appended after " entre " only when one was stored.
                if (_verificacoesDeFuros > 0)
                    sb.AppendLine(string.Format(c, "Furos sobrepostos: {0} (mesmo dono {1}, donos diferentes {2}); maior {3:0.####} mm²{4}; donos sobrepostos além do furo: {5} (maior {6:0.####} mm²).",
                        _sobreposicoesDeFuros, _furosMesmoDono, _furosDonosDiferentes, _maiorSobreposicaoDeFuros,
                        _parDaMaiorSobreposicaoDeFuros != null ? " entre " + _parDaMaiorSobreposicaoDeFuros : "",
                        _donosSobrepostosAlemDoFuro, _maiorSobreposicaoDeDonos));
                sb.AppendLine();

                sb.AppendLine("--- Sobreposições ---");
                // The largest area and its pair appear only when the count is above zero.
                sb.AppendLine(string.Format(c, "No aceite: {0}{1}.", _sobreposicoesNoAceite,
                    _sobreposicoesNoAceite > 0
                        ? string.Format(c, " (maior {0:0.####} mm² entre {1})", _maiorSobreposicaoNoAceite, _paresDaMaiorSobreposicaoNoAceite)
                        : ""));
                sb.AppendLine(string.Format(c, "Verificação final ({0} chapa(s)): {1}{2}; ambas em furo {3} (mesmo furo {4}, furos diferentes {5}), uma em furo {6}, nenhuma em furo {7}.",
                    _verificacoesPosEncaixe, _sobreposicoesPosEncaixe,
                    _sobreposicoesPosEncaixe > 0
                        ? string.Format(c, " (maior {0:0.####} mm² entre {1})", _maiorSobreposicaoPosEncaixe, _parDaMaiorSobreposicaoPosEncaixe)
                        : "",
                    _posEncaixeAmbasEmFuro, _posEncaixeMesmoFuro, _posEncaixeFurosDiferentes, _posEncaixeUmaEmFuro, _posEncaixeNenhumaEmFuro));
                sb.AppendLine();

                sb.AppendLine("--- Peça a peça ---");
                // Rows come out in the order RegistrarPeca stored them. With parallel callers,
                // that is the order in which they obtained the lock.
                foreach (RegistroDePeca p in _pecas)
                {
                    // Unplaced pieces show "NÃO COUBE" with no angle. A null or empty name shows
                    // "(sem nome)", a null rule shows "geral", and the angle keeps up to two
                    // decimals.
                    sb.AppendLine(string.Format(c,
                        "[chapa {0}] {1}: {2}; {3} ponto(s), {4} furo(s), regra {5}; {6} ângulo(s) em {7:0.###} s; NFP {8} calculado(s) + {9} do cache, {10} subtração(ões), {11} descartada(s) pela caixa.",
                        p.Chapa, string.IsNullOrEmpty(p.Nome) ? "(sem nome)" : p.Nome,
                        p.Colocada
                            ? "colocada a " + p.Angulo.ToString("0.##", c) + "°" + (p.EmFuro ? " dentro de um furo" : "")
                            : "NÃO COUBE",
                        p.Pontos, p.Furos, p.Regra ?? "geral", p.Angulos, p.Segundos,
                        p.NfpsCalculados, p.NfpsDoCache, p.Subtracoes, p.DescartadasPelaCaixa));
                }
                // Tells how many calls were dropped past the limit, so the list is not read as
                // complete.
                if (_pecasForaDoRegistro > 0)
                    sb.AppendLine(string.Format(c, "... e mais {0} peça(s) fora do registro (limite de {1}).", _pecasForaDoRegistro, MaximoDePecasRegistradas));
            }
            return sb.ToString();
        }

        private static string Taxa(long acertos, long falhas)
        {
            // A total of 0 returns text instead of dividing by zero. For example, 3 hits and 1
            // miss give 300 / 4 = 75, printed "75% de acerto"; 1 hit and 2 misses give 33.33...,
            // printed "33.3".
            long total = acertos + falhas;
            return total == 0 ? "sem consultas" : (100.0 * acertos / total).ToString("0.#", CultureInfo.InvariantCulture) + "% de acerto";
        }

        /// <summary>
        /// Ticks divided by Stopwatch.Frequency. At a frequency of 10,000,000 ticks per second,
        /// 25,000,000 ticks print "2.500 s".
        /// </summary>
        private static string Tempo(long ticks) =>
            (ticks / (double)Stopwatch.Frequency).ToString("0.000", CultureInfo.InvariantCulture) + " s";

        /// <summary>
        /// One row of the per-piece list. RegistrarPeca fills it once, and afterwards only
        /// GerarRelatorio reads it.
        /// </summary>
        private class RegistroDePeca
        {
            public long Chapa;
            public string Nome;
            public int Pontos;
            public int Furos;
            public string Regra;
            public bool Colocada;
            public double Angulo;
            public bool EmFuro;
            public double Segundos;
            /// <summary>
            /// The number of angles in the list passed to RegistrarPeca, not an angle value.
            /// </summary>
            public int Angulos;
            public long NfpsCalculados;
            public long NfpsDoCache;
            public long Subtracoes;
            public long DescartadasPelaCaixa;
        }
    }
}
