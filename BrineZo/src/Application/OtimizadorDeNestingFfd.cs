/*
 * Places pieces on a rectangular sheet one at a time, greedily. Each piece tries every allowed
 * angle in parallel. For each angle, the no-fit regions of nearby placed pieces are subtracted
 * from the sheet's usable reference-point region, and the lowest, then leftmost, vertex wins.
 * Encaixar drives the loop and keeps several lists indexed by placement order that the search and
 * check methods read. When cavity nesting is on, holes of placed pieces become extra containers
 * for later pieces. A reused prefix or a sliding window can shorten the search, and the overlap
 * checks afterwards only feed the service's diagnostics counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrineZo.Domain;
using BrineZo.Domain.Geometria;

namespace BrineZo.Application
{
    /// <summary>
    /// Both per-call fields are overwritten at the start of each Encaixar, so concurrent calls on
    /// one instance would share them.
    /// </summary>
    public class OtimizadorDeNestingFfd : IOtimizadorDeNesting
    {
        /// <summary>
        /// Supplies every geometric operation used here (usable area, no-fit regions, subtraction)
        /// and the Diagnostico counters that the checks report into.
        /// </summary>
        private readonly IServicoDeNfp _servicoNfp;

        // Definido uma vez no início de cada chamada a Encaixar.
        private int _criterioEntreAngulos;

        /// <summary>
        /// One-shot value: it is read and cleared at the start of the next Encaixar, so it never
        /// reaches a later call.
        /// </summary>
        private IReadOnlyList<PosicionamentoDePeca>? _comecoParaReaproveitar;

        /// <summary>
        /// Guarda as decisões a reaproveitar no começo da próxima chamada a Encaixar.
        /// </summary>
        public void ReaproveitarComeco(
            IReadOnlyList<PosicionamentoDePeca> decisoes)
        {
            // Kept by reference. Entry k is matched against the k-th piece after ordering. A null
            // entry makes that piece count as handled without a search, so it ends up unplaced.
            _comecoParaReaproveitar = decisoes;
        }

        public OtimizadorDeNestingFfd(IServicoDeNfp servicoNfp)
        {
            _servicoNfp = servicoNfp;
        }

        /// <summary>
        /// Encaixa as peças na chapa, uma a uma, na posição mais baixa e depois mais à esquerda
        /// entre as rotações permitidas, e verifica sobreposições ao final.
        /// </summary>
        public ResultadoNesting Encaixar(
            IReadOnlyList<PecaParaEncaixe> pecas,
            RetanguloChapa chapa,
            ConfiguracaoDeNesting config,
            IProgress<ProgressoNesting>? progresso = null,
            CancellationToken cancelamento = default)
        {
            var resultado = new ResultadoNesting();

            // A null config gives criterion 0, under which angles are ranked by the placed piece's
            // top edge rather than its vertical centre.
            _criterioEntreAngulos = config?.CriterioEntreAngulos ?? 0;

            // O reaproveitamento do começo só vale quando o usuário mandou manter a ordem
            // e o encaixe em cavidades está desligado.
            IReadOnlyList<PosicionamentoDePeca>? comeco = _comecoParaReaproveitar;
            // Cleared before the conditions below, so a prefix that gets discarded is not kept for
            // the next call either.
            _comecoParaReaproveitar = null;
            if (config == null || !config.ManterOrdemDasPecas || config.EncaixarEmCavidades)
            {
                comeco = null;
            }
            // Prefix entries are matched by position, so reuse only makes sense with the given
            // order. Otherwise pieces go largest absolute area first, and the stable LINQ sort
            // keeps equal areas in input order.
            var ordenadas = config != null && config.ManterOrdemDasPecas
                ? pecas.ToList()
                : pecas.OrderByDescending(p => p.Contorno.AreaAbsoluta()).ToList();
            // The same angle list is shared by all pieces; RegraDeRotacao narrows it per piece
            // further down.
            var rotacoes = ObterRotacoes(config);

            // One run id tags every progress report of this call so a listener can tell runs
            // apart.
            long rodada = ProgressoNesting.NovaRodada();

            if (progresso != null)
            {
                progresso.Report(ProgressoNesting.DoOtimizador(
                    EtapaDoNesting.Inicio, rodada, chapa, 0, ordenadas.Count, null, null));
            }

            // The diagnostics object may be null here, which is why most calls on it below go
            // through the null-conditional operator.
            DiagnosticoDeDesempenho? diag = _servicoNfp.Diagnostico;
            if (diag != null)
            {
                diag.IniciarChapa();
                diag.RegistrarRotacoesTestadas(rotacoes.Count);
            }

            // Espaçamento mínimo em milímetros; zero quando não configurado.
            double espacamentoMm = config != null && config.EspacamentoMinimoMm > 0
                ? config.EspacamentoMinimoMm
                : 0.0;
            bool encaixarEmCavidades = config != null && config.EncaixarEmCavidades;
            // Window search is turned off whenever cavity nesting is on, even if the config asks
            // for it.
            bool buscaEmJanela = config != null && config.BuscaEmJanela && !encaixarEmCavidades;

            // Holds the largest bounding-box diagonal over all input pieces, used as the window
            // margin. A piece's vertical extent at any angle cannot exceed it. For example, a 90
            // by 120 box gives 150.
            double maiorDimensao = 0.0;
            if (buscaEmJanela)
            {
                foreach (var peca in pecas)
                {
                    Caixa caixaPeca = CalcularCaixa(peca.Contorno);
                    double largura = caixaPeca.MaxX - caixaPeca.MinX;
                    double altura = caixaPeca.MaxY - caixaPeca.MinY;
                    double diagonal = Math.Sqrt(largura * largura + altura * altura);
                    if (diagonal > maiorDimensao)
                    {
                        maiorDimensao = diagonal;
                    }
                }
            }

            // Lists indexed by placement order: entry k of each describes the k-th placed piece.
            // The search and check methods index them together, so each is appended exactly once
            // per placed piece.
            var contornosPosicionados = new List<AnelPoligonal>();
            var origensPosicionadas = new List<OrigemDoContorno>();
            var caixasPosicionadas = new List<Caixa>();
            var solidosPosicionados = new List<RegiaoNfp>();
            var foiDentroDeFuro = new List<bool>();
            var indiceFuroPorPeca = new List<int>();
            // Lists indexed by hole: the hole ring in sheet coordinates, its owner's log name, and
            // its owner's placement index. Only filled when cavity nesting is on.
            var furosDisponiveis = new List<AnelPoligonal>();
            var nomesDonosDosFuros = new List<string>();
            var indiceDonoPorFuro = new List<int>();

            for (int i = 0; i < ordenadas.Count; i++)
            {
                // Cancellation is checked only between pieces. The current piece and all later
                // ones are reported unplaced, and the final overlap checks are skipped.
                if (cancelamento.IsCancellationRequested)
                {
                    resultado.Cancelado = true;
                    for (int j = i; j < ordenadas.Count; j++)
                    {
                        resultado.NaoEncaixadas.Add(ordenadas[j]);
                    }
                    return resultado;
                }

                var peca = ordenadas[i];
                if (progresso != null)
                {
                    progresso.Report(ProgressoNesting.DoOtimizador(
                        EtapaDoNesting.Calculando, rodada, chapa, i + 1, ordenadas.Count, peca.NomeParaLog, null));
                }

                // The counter snapshot and stopwatch let RegistrarPeca attribute the work done for
                // this piece alone.
                DiagnosticoDeDesempenho.FotoDosContadores fotoAntes = diag == null
                    ? default(DiagnosticoDeDesempenho.FotoDosContadores)
                    : diag.TirarFoto();
                var cronometro = Stopwatch.StartNew();
                // Angles for this piece come from its own rule applied to the shared list; the
                // search below tries only these.
                var angulosDaPeca = RegraDeRotacao.AngulosDaPeca(peca.Regra, config, rotacoes);

                bool reaproveitada = false;
                CandidatoDePosicao? candidato = null;
                // Prefix reuse. Decision i applies only while it points to the very same piece
                // object now at position i; an equal but different object does not match.
                if (comeco != null && i < comeco.Count)
                {
                    var decisao = comeco[i];
                    if (decisao == null)
                    {
                        // A null decision still counts as reused but leaves no candidate, so this
                        // piece is recorded as not fitted without any search.
                        reaproveitada = true;
                    }
                    else if (ReferenceEquals(decisao.Peca, peca))
                    {
                        reaproveitada = true;
                        // Rebuilds the placement from the stored angle and offset. It is always
                        // treated as outside any hole, since reuse is off whenever cavities are.
                        candidato = new CandidatoDePosicao
                        {
                            AnguloGraus = decisao.AnguloGraus,
                            DeltaX = decisao.DeltaX,
                            DeltaY = decisao.DeltaY,
                            ContornoRotacionado = peca.Contorno.Rotacionar(decisao.AnguloGraus),
                            DentroDeFuro = false,
                            IndiceDoFuro = -1
                        };
                    }
                    else
                    {
                        // The first mismatch drops the prefix for this and every later piece, and
                        // this piece falls through to a normal search.
                        comeco = null;
                    }
                }

                if (!reaproveitada)
                {
                    // Null until 40 pieces are placed or when the window would start at or below
                    // zero; in that case the first search covers the whole sheet.
                    double? limiteDaJanela = buscaEmJanela
                        ? CalcularLimiteDaJanela(caixasPosicionadas, maiorDimensao, espacamentoMm)
                        : null;
                    candidato = EncontrarMelhorPosicao(peca, chapa, contornosPosicionados, origensPosicionadas,
                        caixasPosicionadas, furosDisponiveis, indiceDonoPorFuro, angulosDaPeca,
                        espacamentoMm, encaixarEmCavidades, limiteDaJanela);
                    bool caiuParaBuscaCompleta = false;
                    // If the window found nothing, the search runs again over the whole sheet, and
                    // diagnostics record that the fallback was needed.
                    if (candidato == null && limiteDaJanela.HasValue)
                    {
                        candidato = EncontrarMelhorPosicao(peca, chapa, contornosPosicionados, origensPosicionadas,
                            caixasPosicionadas, furosDisponiveis, indiceDonoPorFuro, angulosDaPeca,
                            espacamentoMm, encaixarEmCavidades, null);
                        caiuParaBuscaCompleta = true;
                    }
                    if (limiteDaJanela.HasValue)
                    {
                        diag?.RegistrarBuscaEmJanela(caiuParaBuscaCompleta);
                    }
                }

                // An unplaced piece adds nothing to the lists, so later pieces neither avoid it
                // nor see it.
                if (candidato == null)
                {
                    resultado.NaoEncaixadas.Add(peca);
                    if (progresso != null)
                    {
                        progresso.Report(ProgressoNesting.DoOtimizador(
                            EtapaDoNesting.NaoCoube, rodada, chapa, i + 1, ordenadas.Count, peca.NomeParaLog, null));
                    }
                    diag?.RegistrarPeca(peca, false, 0.0, false, fotoAntes, cronometro.Elapsed.TotalSeconds, angulosDaPeca);
                    continue;
                }

                resultado.Posicionadas.Add(new PosicionamentoDePeca(
                    peca, candidato.AnguloGraus, candidato.DeltaX, candidato.DeltaY));
                // The result keeps only angle and offset. Internally the piece is kept both as its
                // final ring (for boxes and overlap tests) and as base contour, angle and offset
                // (for no-fit computation).
                var contornoFinal = candidato.ContornoRotacionado.Deslocar(candidato.DeltaX, candidato.DeltaY);
                contornosPosicionados.Add(contornoFinal);
                origensPosicionadas.Add(new OrigemDoContorno(
                    peca.Contorno, candidato.AnguloGraus, candidato.DeltaX, candidato.DeltaY));
                caixasPosicionadas.Add(CalcularCaixa(contornoFinal));
                if (progresso != null)
                {
                    progresso.Report(ProgressoNesting.DoOtimizador(
                        EtapaDoNesting.Colocada, rodada, chapa, i + 1, ordenadas.Count, peca.NomeParaLog, contornoFinal));
                }

                // Index of the new piece in every placement-ordered list; also stored as owner
                // index for its holes.
                int indiceNovo = contornosPosicionados.Count - 1;
                if (candidato.DentroDeFuro)
                {
                    _servicoNfp.Diagnostico.RegistrarPecaEncaixadaEmFuro();
                }

                // The solid is the outer contour minus each hole, via the service's Subtrair.
                // Overlap checks use it so that a piece nested in a hole does not count as
                // overlapping its owner.
                var solido = new RegiaoNfp(new List<AnelPoligonal> { contornoFinal });
                if (peca.Furos.Count > 0)
                {
                    foreach (var furo in peca.Furos)
                    {
                        var furoFinal = furo.Rotacionar(candidato.AnguloGraus)
                            .Deslocar(candidato.DeltaX, candidato.DeltaY);
                        solido = _servicoNfp.Subtrair(solido, new RegiaoNfp(new List<AnelPoligonal> { furoFinal }));
                        // Holes become containers only for pieces placed after this one, and each
                        // remembers its owner's index so cavity checks can skip the owner.
                        if (encaixarEmCavidades)
                        {
                            furosDisponiveis.Add(furoFinal);
                            nomesDonosDosFuros.Add(peca.NomeParaLog);
                            indiceDonoPorFuro.Add(indiceNovo);
                            _servicoNfp.Diagnostico.RegistrarFuroDisponibilizado();
                        }
                    }
                }

                // Only searched placements are checked on acceptance. The check runs before the
                // new solid is appended, so it compares against earlier pieces only.
                if (!reaproveitada)
                {
                    VerificarSobreposicaoNoAceite(solido, caixasPosicionadas[indiceNovo], solidosPosicionados,
                        caixasPosicionadas, foiDentroDeFuro, indiceFuroPorPeca, resultado.Posicionadas,
                        indiceNovo, candidato.DentroDeFuro, candidato.IndiceDoFuro);
                }
                solidosPosicionados.Add(solido);
                foiDentroDeFuro.Add(candidato.DentroDeFuro);
                indiceFuroPorPeca.Add(candidato.IndiceDoFuro);
                diag?.RegistrarPeca(peca, true, candidato.AnguloGraus, candidato.DentroDeFuro,
                    fotoAntes, cronometro.Elapsed.TotalSeconds, angulosDaPeca);
            }

            // The final checks only report to diagnostics; the returned placements are never
            // altered.
            if (contornosPosicionados.Count > 1)
            {
                VerificarSobreposicaoFinal(solidosPosicionados, caixasPosicionadas, resultado.Posicionadas,
                    foiDentroDeFuro, indiceFuroPorPeca);
            }
            if (encaixarEmCavidades && furosDisponiveis.Count > 1)
            {
                VerificarSobreposicaoDeFuros(furosDisponiveis, nomesDonosDosFuros, indiceDonoPorFuro,
                    contornosPosicionados);
            }

            return resultado;
        }

        /// <summary>
        /// Strict comparisons, so boxes that only share an edge do not count. For example, one
        /// ending at X 10 and one starting at X 10 are not crossing.
        /// </summary>
        private static bool CaixasSeCruzam(Caixa a, Caixa b)
        {
            return a.MinX < b.MaxX && a.MaxX > b.MinX && a.MinY < b.MaxY && a.MaxY > b.MinY;
        }

        /// <summary>
        /// Tests every pair of placed solids, filtered by bounding boxes first. It tallies
        /// overlapping pairs by whether both, one or neither piece sits in a hole, and records the
        /// largest overlap with both names.
        /// </summary>
        private void VerificarSobreposicaoFinal(
            List<RegiaoNfp> solidos,
            List<Caixa> caixas,
            List<PosicionamentoDePeca> posicionadas,
            List<bool> foiDentroDeFuro,
            List<int> indiceFuro)
        {
            int totalSobreposicoes = 0;
            double maiorArea = 0.0;
            string? nomeA = null;
            string? nomeB = null;
            int ambasEmFuro = 0;
            int umaEmFuro = 0;
            int nenhumaEmFuro = 0;
            int mesmoFuro = 0;
            int furosDiferentes = 0;

            for (int i = 0; i < solidos.Count; i++)
            {
                Caixa caixaI = caixas[i];
                for (int j = i + 1; j < solidos.Count; j++)
                {
                    if (!CaixasSeCruzam(caixaI, caixas[j]))
                    {
                        continue;
                    }

                    double area = ClipperConversao.AreaDeSobreposicao(solidos[i], solidos[j]);
                    // Areas of 0.0001 or less are treated as no overlap, so numeric slivers from
                    // touching shapes are ignored.
                    if (area <= 0.0001)
                    {
                        continue;
                    }

                    totalSobreposicoes++;
                    // Counts how many of the pair were placed inside a hole. When both were, the
                    // pair is further split by same or different hole index.
                    int emFuro = (foiDentroDeFuro[i] ? 1 : 0) + (foiDentroDeFuro[j] ? 1 : 0);
                    if (emFuro == 2)
                    {
                        ambasEmFuro++;
                        if (indiceFuro[i] == indiceFuro[j])
                        {
                            mesmoFuro++;
                        }
                        else
                        {
                            furosDiferentes++;
                        }
                    }
                    else if (emFuro == 1)
                    {
                        umaEmFuro++;
                    }
                    else
                    {
                        nenhumaEmFuro++;
                    }

                    // Only the pair with the largest area keeps its names, so the report shows the
                    // single worst overlap.
                    if (area > maiorArea)
                    {
                        maiorArea = area;
                        nomeA = FormatarNomeParaDiagnostico(posicionadas[i], i, foiDentroDeFuro[i], indiceFuro[i]);
                        nomeB = FormatarNomeParaDiagnostico(posicionadas[j], j, foiDentroDeFuro[j], indiceFuro[j]);
                    }
                }
            }

            _servicoNfp.Diagnostico.RegistrarVerificacaoPosEncaixe(totalSobreposicoes, maiorArea, nomeA, nomeB,
                ambasEmFuro, umaEmFuro, nenhumaEmFuro, mesmoFuro, furosDiferentes);
        }

        /// <summary>
        /// Falls back to a 1-based position when the name is empty, and adds the 0-based hole
        /// index. For example, the third piece, unnamed, in hole 0 gives "peça #3 [furo #0]".
        /// </summary>
        private static string FormatarNomeParaDiagnostico(
            PosicionamentoDePeca posicionamento, int indice, bool dentroDeFuro, int indiceFuro)
        {
            string nome = string.IsNullOrEmpty(posicionamento.Peca.NomeParaLog)
                ? "peça #" + (indice + 1).ToString()
                : posicionamento.Peca.NomeParaLog;
            if (!dentroDeFuro)
            {
                return nome + " [área aberta]";
            }
            return nome + " [furo #" + indiceFuro.ToString() + "]";
        }

        /// <summary>
        /// Compares a just-accepted solid with every earlier solid and reports each overlap above
        /// 0.0001 separately, naming both pieces.
        /// </summary>
        private void VerificarSobreposicaoNoAceite(
            RegiaoNfp novoSolido,
            Caixa novaCaixa,
            List<RegiaoNfp> solidosExistentes,
            List<Caixa> caixasExistentes,
            List<bool> foiDentroDeFuroExistentes,
            List<int> indiceFuroExistentes,
            List<PosicionamentoDePeca> todasAsPosicionadas,
            int indiceDoNovo,
            bool novoDentroDeFuro,
            int novoIndiceFuro)
        {
            for (int i = 0; i < solidosExistentes.Count; i++)
            {
                if (!CaixasSeCruzam(novaCaixa, caixasExistentes[i]))
                {
                    continue;
                }

                double area = ClipperConversao.AreaDeSobreposicao(novoSolido, solidosExistentes[i]);
                if (area > 0.0001)
                {
                    string nomeNovo = FormatarNomeParaDiagnostico(
                        todasAsPosicionadas[indiceDoNovo], indiceDoNovo, novoDentroDeFuro, novoIndiceFuro);
                    string nomeExistente = FormatarNomeParaDiagnostico(
                        todasAsPosicionadas[i], i, foiDentroDeFuroExistentes[i], indiceFuroExistentes[i]);
                    _servicoNfp.Diagnostico.RegistrarSobreposicaoNoAceite(area, nomeNovo, nomeExistente);
                }
            }
        }

        /// <summary>
        /// Tests every pair of available holes for overlap. For each overlapping pair it also
        /// measures how much the owners' outer contours overlap, which shows whether the owning
        /// pieces themselves collide beyond their holes.
        /// </summary>
        private void VerificarSobreposicaoDeFuros(
            List<AnelPoligonal> furos,
            List<string> nomesDonos,
            List<int> indicesDonos,
            List<AnelPoligonal> contornosPosicionados)
        {
            int totalSobreposicoes = 0;
            double maiorArea = 0.0;
            string? nomeA = null;
            string? nomeB = null;
            int mesmoDono = 0;
            int donosDiferentes = 0;
            var caixasFuros = furos.Select(f => CalcularCaixa(f)).ToList();
            double maiorSobreposicaoDonos = 0.0;
            int donosSobrepostosAlemDoFuro = 0;

            for (int i = 0; i < furos.Count; i++)
            {
                Caixa caixaI = caixasFuros[i];
                for (int j = i + 1; j < furos.Count; j++)
                {
                    if (!CaixasSeCruzam(caixaI, caixasFuros[j]))
                    {
                        continue;
                    }

                    var regiaoI = new RegiaoNfp(new List<AnelPoligonal> { furos[i] });
                    var regiaoJ = new RegiaoNfp(new List<AnelPoligonal> { furos[j] });
                    double area = ClipperConversao.AreaDeSobreposicao(regiaoI, regiaoJ);
                    if (area <= 0.0001)
                    {
                        continue;
                    }

                    totalSobreposicoes++;
                    // Two holes of one piece overlapping each other points to the piece's own
                    // geometry rather than to placement.
                    bool doMesmoDono = indicesDonos[i] == indicesDonos[j];
                    if (doMesmoDono)
                    {
                        mesmoDono++;
                    }
                    else
                    {
                        donosDiferentes++;
                    }

                    var donoI = contornosPosicionados[indicesDonos[i]];
                    var donoJ = contornosPosicionados[indicesDonos[j]];
                    // For a shared owner the owner overlap is taken to equal the hole overlap, so
                    // such pairs never count as overlapping beyond the hole.
                    double areaDonos = doMesmoDono
                        ? area
                        : ClipperConversao.AreaDeSobreposicao(
                            new RegiaoNfp(new List<AnelPoligonal> { donoI }),
                            new RegiaoNfp(new List<AnelPoligonal> { donoJ }));
                    if (areaDonos > maiorSobreposicaoDonos)
                    {
                        maiorSobreposicaoDonos = areaDonos;
                    }
                    // Counts pairs whose owners overlap more than 0.01 beyond the holes' own
                    // overlap. For example, holes overlapping by 2 with owners overlapping by 5
                    // are counted.
                    if (areaDonos > area + 0.01)
                    {
                        donosSobrepostosAlemDoFuro++;
                    }

                    if (area > maiorArea)
                    {
                        maiorArea = area;
                        // Hole numbers here are 0-based list positions, matching the hole index
                        // shown by FormatarNomeParaDiagnostico.
                        nomeA = "furo #" + i.ToString() + " (dono: " + FormatarNomeDono(nomesDonos[i], indicesDonos[i]) + ")";
                        nomeB = "furo #" + j.ToString() + " (dono: " + FormatarNomeDono(nomesDonos[j], indicesDonos[j]) + ")";
                    }
                }
            }

            _servicoNfp.Diagnostico.RegistrarVerificacaoDeFuros(totalSobreposicoes, maiorArea, nomeA, nomeB,
                mesmoDono, donosDiferentes, maiorSobreposicaoDonos, donosSobrepostosAlemDoFuro);
        }

        /// <summary>
        /// Uses the 1-based owner position when the owner had no log name, so owner 0 reads "peça
        /// #1".
        /// </summary>
        private static string FormatarNomeDono(string nome, int indice)
        {
            if (!string.IsNullOrEmpty(nome))
            {
                return nome;
            }
            return "peça #" + (indice + 1).ToString();
        }

        /// <summary>
        /// With free rotation the step defaults to 15 when not positive, giving 0, 15, up to 345,
        /// which is 24 angles. Otherwise the configured list is used, or just 0 when it is missing
        /// or empty.
        /// </summary>
        private static List<double> ObterRotacoes(ConfiguracaoDeNesting config)
        {
            if (config != null && config.RotacaoLivre)
            {
                double passo = config.PassoRotacaoLivreGraus > 0 ? config.PassoRotacaoLivreGraus : 15.0;
                var angulos = new List<double>();
                for (double angulo = 0.0; angulo < 360.0; angulo += passo)
                {
                    angulos.Add(angulo);
                }
                if (angulos.Count <= 0)
                {
                    return new List<double> { 0.0 };
                }
                return angulos;
            }

            if (config?.RotacoesPermitidasGraus == null || config.RotacoesPermitidasGraus.Count <= 0)
            {
                return new List<double> { 0.0 };
            }
            // Returns the configured list itself rather than a copy.
            return config.RotacoesPermitidasGraus;
        }

        /// <summary>
        /// Takes the lowest bottom edge among the last 40 placed boxes and backs off by the largest
        /// diagonal and the spacing. For example, a lowest bottom of 500, diagonal 150 and spacing
        /// 5 give 345. New pieces may not have their bottom below that value.
        /// </summary>
        private static double? CalcularLimiteDaJanela(
            List<Caixa> caixasJaPosicionadas, double maiorDimensao, double espacamentoMm)
        {
            if (caixasJaPosicionadas.Count < 40)
            {
                return null;
            }

            double menorY = double.MaxValue;
            for (int i = caixasJaPosicionadas.Count - 40; i < caixasJaPosicionadas.Count; i++)
            {
                if (caixasJaPosicionadas[i].MinY < menorY)
                {
                    menorY = caixasJaPosicionadas[i].MinY;
                }
            }

            double limite = menorY - maiorDimensao - espacamentoMm;
            // Written as a negation so that a NaN limit is also rejected, along with zero or
            // negative values.
            if (!(limite > 0.0))
            {
                return null;
            }
            return limite;
        }

        /// <summary>
        /// Evaluates each angle independently in parallel and keeps the best by
        /// EhMelhorEntreAngulos. The parallel query does not keep the angle order, so among equally
        /// ranked candidates the one that comes first in the collected list stays.
        /// </summary>
        private CandidatoDePosicao? EncontrarMelhorPosicao(
            PecaParaEncaixe peca,
            RetanguloChapa chapa,
            List<AnelPoligonal> contornosJaPosicionados,
            List<OrigemDoContorno> origensJaPosicionadas,
            List<Caixa> caixasJaPosicionadas,
            List<AnelPoligonal> furosDisponiveis,
            List<int> indiceDonoPorFuro,
            List<double> rotacoes,
            double espacamentoMm,
            bool encaixarEmCavidades,
            double? limiteDaJanela = null)
        {
            var candidatos = rotacoes
                .AsParallel()
                .Select(angulo => CalcularCandidatoParaAngulo(peca, chapa, contornosJaPosicionados,
                    origensJaPosicionadas, caixasJaPosicionadas, furosDisponiveis, indiceDonoPorFuro,
                    espacamentoMm, angulo, encaixarEmCavidades, limiteDaJanela))
                .Where(candidato => candidato != null)
                .ToList();

            CandidatoDePosicao? melhor = null;
            foreach (var candidato in candidatos)
            {
                if (melhor == null || EhMelhorEntreAngulos(candidato!, melhor, _criterioEntreAngulos))
                {
                    melhor = candidato;
                }
            }
            return melhor;
        }

        private CandidatoDePosicao? CalcularCandidatoParaAngulo(
            PecaParaEncaixe peca,
            RetanguloChapa chapa,
            List<AnelPoligonal> contornosJaPosicionados,
            List<OrigemDoContorno> origensJaPosicionadas,
            List<Caixa> caixasJaPosicionadas,
            List<AnelPoligonal> furosDisponiveis,
            List<int> indiceDonoPorFuro,
            double espacamentoMm,
            double angulo,
            bool encaixarEmCavidades,
            double? limiteDaJanela = null)
        {
            // The rotated contour object is reused in the candidate, and EhMelhorEntreAngulos
            // relies on that shared reference to detect same-angle candidates.
            var rotacionado = peca.Contorno.Rotacionar(angulo);
            Caixa caixaRotacionado = CalcularCaixa(rotacionado);
            // Region of offsets that keep the rotated piece inside the sheet; when empty, this
            // angle cannot fit at all.
            var areaUtil = _servicoNfp.CalcularAreaUtilNaChapa(chapa, rotacionado);
            if (areaUtil.Vazia)
            {
                return null;
            }

            if (limiteDaJanela.HasValue)
            {
                // Converts the bottom-edge limit into a reference-point limit by subtracting the
                // rotated contour's MinY. For example, a limit of 345 and MinY of -20 give a cut
                // at 365.
                double corteY = limiteDaJanela.Value - caixaRotacionado.MinY;
                Caixa caixaArea = CalcularCaixaRegiao(areaUtil);
                if (corteY > caixaArea.MinY)
                {
                    // The strip reaches 1 unit past the usable box on the left, right and bottom,
                    // so subtracting it removes every offset below the cut.
                    var faixaAbaixo = new RegiaoNfp(new List<AnelPoligonal>
                    {
                        new AnelPoligonal(new List<Ponto2D>
                        {
                            new Ponto2D(caixaArea.MinX - 1.0, caixaArea.MinY - 1.0),
                            new Ponto2D(caixaArea.MaxX + 1.0, caixaArea.MinY - 1.0),
                            new Ponto2D(caixaArea.MaxX + 1.0, corteY),
                            new Ponto2D(caixaArea.MinX - 1.0, corteY)
                        })
                    });
                    areaUtil = _servicoNfp.Subtrair(areaUtil, faixaAbaixo);
                    if (areaUtil.Vazia)
                    {
                        return null;
                    }
                }
            }

            // The no-fit list with origins is only built for cavity nesting, and only then is
            // EncontrarMelhorCandidatoEmCavidades called with it.
            var nfpsComOrigem = encaixarEmCavidades
                ? new List<NfpComOrigem>(contornosJaPosicionados.Count)
                : null;
            var caixasFuros = encaixarEmCavidades && furosDisponiveis.Count > 0
                ? furosDisponiveis.Select(f => CalcularCaixa(f)).ToList()
                : null;
            Caixa caixaAreaUtil = CalcularCaixaRegiao(areaUtil);

            var indicesRelevantes = new List<int>();
            var relevanteNaChapa = new List<bool>();
            for (int i = 0; i < contornosJaPosicionados.Count; i++)
            {
                Caixa caixaJa = caixasJaPosicionadas[i];
                // Skips placed pieces whose no-fit region cannot reach the usable area or any hole
                // box, so their costly no-fit computation is avoided. The diagnostics counter
                // records each skip or keep.
                bool relevante = PossivelmenteRelevante(caixaJa, caixaAreaUtil, caixaRotacionado, espacamentoMm);
                bool relevanteParaFuro = false;
                if (!relevante && caixasFuros != null)
                {
                    foreach (var caixaFuro in caixasFuros)
                    {
                        if (PossivelmenteRelevanteParaFuro(caixaJa, caixaFuro, espacamentoMm))
                        {
                            relevanteParaFuro = true;
                            break;
                        }
                    }
                }

                if (!relevante && !relevanteParaFuro)
                {
                    _servicoNfp.Diagnostico.RegistrarFiltroDeCaixa(true);
                }
                else
                {
                    _servicoNfp.Diagnostico.RegistrarFiltroDeCaixa(false);
                    indicesRelevantes.Add(i);
                    // Records whether this piece matters for the sheet or only for a hole, so
                    // hole-only no-fit regions are not subtracted from the sheet area.
                    relevanteNaChapa.Add(relevante);
                }
            }

            var nfps = new RegiaoNfp[indicesRelevantes.Count];
            if (nfps.Length > 1)
            {
                // Each iteration writes only its own slot, so the array needs no locking; a single
                // entry skips the parallel overhead.
                Parallel.For(0, nfps.Length,
                    new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount },
                    k =>
                    {
                        nfps[k] = NfpContraPosicionada(origensJaPosicionadas[indicesRelevantes[k]],
                            peca.Contorno, angulo, espacamentoMm);
                    });
            }
            else if (nfps.Length == 1)
            {
                nfps[0] = NfpContraPosicionada(origensJaPosicionadas[indicesRelevantes[0]],
                    peca.Contorno, angulo, espacamentoMm);
            }

            var nfpsParaSubtrair = new List<RegiaoNfp>(nfps.Length);
            for (int k = 0; k < nfps.Length; k++)
            {
                int indicePosicionado = indicesRelevantes[k];
                nfpsComOrigem?.Add(new NfpComOrigem
                {
                    Nfp = nfps[k],
                    CaixaOrigem = caixasJaPosicionadas[indicePosicionado],
                    ContornoFinal = contornosJaPosicionados[indicePosicionado],
                    IndicePosicionado = indicePosicionado
                });
                if (relevanteNaChapa[k])
                {
                    nfpsParaSubtrair.Add(nfps[k]);
                }
            }

            // All relevant no-fit regions are removed in one call; what remains are the offsets
            // that collide with no nearby placed piece.
            if (nfpsParaSubtrair.Count > 0 && !areaUtil.Vazia)
            {
                areaUtil = _servicoNfp.SubtrairVarios(areaUtil, nfpsParaSubtrair);
            }

            CandidatoDePosicao? melhor = null;
            if (!areaUtil.Vazia)
            {
                // The winning offset is the lowest, then leftmost, vertex of the free region.
                Ponto2D? ponto = MelhorPontoDaRegiao(areaUtil);
                if (ponto.HasValue)
                {
                    melhor = new CandidatoDePosicao
                    {
                        AnguloGraus = angulo,
                        DeltaX = ponto.Value.X,
                        DeltaY = ponto.Value.Y,
                        ContornoRotacionado = rotacionado
                    };
                }
            }

            // A cavity position replaces the sheet position only when its offset is lower, or
            // equally low and further left.
            if (encaixarEmCavidades && furosDisponiveis.Count > 0)
            {
                var emCavidade = EncontrarMelhorCandidatoEmCavidades(rotacionado, furosDisponiveis,
                    indiceDonoPorFuro, nfpsComOrigem, espacamentoMm, angulo);
                if (emCavidade != null
                    && (melhor == null
                        || EhMelhorPosicao(new Ponto2D(emCavidade.DeltaX, emCavidade.DeltaY), melhor.DeltaX, melhor.DeltaY)))
                {
                    melhor = emCavidade;
                }
            }

            return melhor;
        }

        /// <summary>
        /// Tries each available hole and returns the lowest, then leftmost, offset that places the
        /// piece inside a hole without overlapping other placed pieces. Every rejection reason is
        /// counted in diagnostics.
        /// </summary>
        private CandidatoDePosicao? EncontrarMelhorCandidatoEmCavidades(
            AnelPoligonal rotacionado,
            List<AnelPoligonal> furosDisponiveis,
            List<int> indiceDonoPorFuro,
            List<NfpComOrigem>? nfpsJaCalculados,
            double espacamentoMm,
            double angulo)
        {
            CandidatoDePosicao? melhor = null;
            for (int indiceFuro = 0; indiceFuro < furosDisponiveis.Count; indiceFuro++)
            {
                var furo = furosDisponiveis[indiceFuro];
                // Falls back to -1 when there is no owner entry, and -1 matches no placement
                // index.
                int indiceDono = indiceDonoPorFuro != null && indiceFuro < indiceDonoPorFuro.Count
                    ? indiceDonoPorFuro[indiceFuro]
                    : -1;

                // A size-only test: the piece's box must not be wider or taller than the hole's
                // box. Passing it does not yet mean the piece fits.
                bool podeCaber = CabePotencialmenteDentro(rotacionado, furo);
                _servicoNfp.Diagnostico.RegistrarFiltroDeCaixaFuro(podeCaber);
                if (!podeCaber)
                {
                    continue;
                }

                Caixa caixaFuro = CalcularCaixa(furo);
                var areaNoFuro = _servicoNfp.CalcularAreaUtilDentroDoFuro(furo, rotacionado, espacamentoMm);
                _servicoNfp.Diagnostico.RegistrarErosaoFuroResultado(!areaNoFuro.Vazia);
                if (areaNoFuro.Vazia)
                {
                    continue;
                }

                // Pieces whose box lies within the hole box (0.01 tolerance) may already occupy
                // the hole, so their no-fit regions are removed from the in-hole region.
                if (nfpsJaCalculados != null)
                {
                    foreach (var nfp in nfpsJaCalculados)
                    {
                        if (CaixaCabeDentro(nfp.CaixaOrigem, caixaFuro))
                        {
                            areaNoFuro = _servicoNfp.Subtrair(areaNoFuro, nfp.Nfp);
                            if (areaNoFuro.Vazia)
                            {
                                break;
                            }
                        }
                    }
                }

                if (areaNoFuro.Vazia)
                {
                    _servicoNfp.Diagnostico.RegistrarRejeitadoPorOutraPecaNoFuro();
                    continue;
                }

                // Takes a vertex of the remaining in-hole region, chosen the same way as on the
                // sheet.
                Ponto2D? ponto = MelhorPontoDaRegiao(areaNoFuro);
                if (!ponto.HasValue)
                {
                    continue;
                }

                var deslocado = rotacionado.Deslocar(ponto.Value.X, ponto.Value.Y);
                var cronometro = Stopwatch.StartNew();
                // The chosen vertex is confirmed with an exact containment test; the elapsed ticks
                // feed diagnostics.
                bool cabe = ClipperConversao.CabeCompletamenteDentro(deslocado, furo);
                cronometro.Stop();
                _servicoNfp.Diagnostico.RegistrarVerificacaoExataCavidade(cronometro.ElapsedTicks, cabe);
                if (!cabe)
                {
                    continue;
                }

                // Re-checks the shifted contour against every computed neighbour by real overlap
                // area, including pieces that the box test above left out. Any overlap above
                // 0.0001 rejects this hole.
                if (nfpsJaCalculados != null)
                {
                    bool sobrepoe = false;
                    foreach (var nfp in nfpsJaCalculados)
                    {
                        if (!CaixaCabeDentro(nfp.CaixaOrigem, caixaFuro))
                        {
                            // The owner is skipped because a piece inside the owner's hole always
                            // overlaps the owner's outer contour, which is stored without its
                            // holes.
                            if (nfp.IndicePosicionado != indiceDono)
                            {
                                double area = ClipperConversao.AreaDeSobreposicao(
                                    new RegiaoNfp(new List<AnelPoligonal> { deslocado }),
                                    new RegiaoNfp(new List<AnelPoligonal> { nfp.ContornoFinal }));
                                if (area > 0.0001)
                                {
                                    _servicoNfp.Diagnostico.RegistrarSobreposicaoExcluidaPeloFiltroDeCaixa(area);
                                    sobrepoe = true;
                                }
                            }
                        }
                        else
                        {
                            _servicoNfp.Diagnostico.RegistrarComparacaoDiretaNaBuscaDeCavidade();
                            double area = ClipperConversao.AreaDeSobreposicao(
                                new RegiaoNfp(new List<AnelPoligonal> { deslocado }),
                                new RegiaoNfp(new List<AnelPoligonal> { nfp.ContornoFinal }));
                            if (area > 0.0001)
                            {
                                sobrepoe = true;
                                _servicoNfp.Diagnostico.RegistrarSobreposicaoNaBuscaDeCavidade(area);
                            }
                        }
                    }
                    if (sobrepoe)
                    {
                        continue;
                    }
                }

                // Across holes only a strictly lower, or equally low and further left, offset
                // replaces the current best.
                if (melhor != null
                    && !EhMelhorPosicao(new Ponto2D(ponto.Value.X, ponto.Value.Y), melhor.DeltaX, melhor.DeltaY))
                {
                    continue;
                }

                melhor = new CandidatoDePosicao
                {
                    AnguloGraus = angulo,
                    DeltaX = ponto.Value.X,
                    DeltaY = ponto.Value.Y,
                    ContornoRotacionado = rotacionado,
                    DentroDeFuro = true,
                    IndiceDoFuro = indiceFuro
                };
            }
            return melhor;
        }

        /// <summary>
        /// Only sizes are compared, not positions, because the piece will be moved into the hole
        /// anyway.
        /// </summary>
        private static bool CabePotencialmenteDentro(AnelPoligonal peca, AnelPoligonal container)
        {
            Caixa caixaPeca = CalcularCaixa(peca);
            Caixa caixaContainer = CalcularCaixa(container);
            return caixaPeca.MaxX - caixaPeca.MinX <= caixaContainer.MaxX - caixaContainer.MinX
                && caixaPeca.MaxY - caixaPeca.MinY <= caixaContainer.MaxY - caixaContainer.MinY;
        }

        /// <summary>
        /// The no-fit region of a placed piece, in offset space, lies within its box widened by the
        /// rotated piece's extents and the spacing. If the usable-area box misses that range on
        /// either axis, the piece cannot restrict any usable offset.
        /// </summary>
        private static bool PossivelmenteRelevante(
            Caixa caixaJa, Caixa caixaCandidata, Caixa caixaRotacionado, double espacamentoMm)
        {
            bool cruzaEmX = caixaCandidata.MaxX >= caixaJa.MinX - caixaRotacionado.MaxX - espacamentoMm
                && caixaCandidata.MinX <= caixaJa.MaxX - caixaRotacionado.MinX + espacamentoMm;
            bool cruzaEmY = caixaCandidata.MaxY >= caixaJa.MinY - caixaRotacionado.MaxY - espacamentoMm
                && caixaCandidata.MinY <= caixaJa.MaxY - caixaRotacionado.MinY + espacamentoMm;
            return cruzaEmX && cruzaEmY;
        }

        /// <summary>
        /// Box of the placed piece grown by the spacing, tested against the hole's box; touching
        /// counts as relevant here.
        /// </summary>
        private static bool PossivelmenteRelevanteParaFuro(Caixa caixaJa, Caixa caixaFuro, double espacamentoMm)
        {
            bool cruzaEmX = caixaJa.MaxX + espacamentoMm >= caixaFuro.MinX
                && caixaJa.MinX - espacamentoMm <= caixaFuro.MaxX;
            bool cruzaEmY = caixaJa.MaxY + espacamentoMm >= caixaFuro.MinY
                && caixaJa.MinY - espacamentoMm <= caixaFuro.MaxY;
            return cruzaEmX && cruzaEmY;
        }

        /// <summary>
        /// Inverted box, so the first point included sets every bound. A ring with no points leaves
        /// it inverted, with negative width and height.
        /// </summary>
        private static Caixa CaixaVazia()
        {
            return new Caixa
            {
                MinX = double.MaxValue,
                MinY = double.MaxValue,
                MaxX = double.MinValue,
                MaxY = double.MinValue
            };
        }

        private static void Incluir(ref Caixa caixa, Ponto2D ponto)
        {
            if (ponto.X < caixa.MinX) caixa.MinX = ponto.X;
            if (ponto.X > caixa.MaxX) caixa.MaxX = ponto.X;
            if (ponto.Y < caixa.MinY) caixa.MinY = ponto.Y;
            if (ponto.Y > caixa.MaxY) caixa.MaxY = ponto.Y;
        }

        private static Caixa CalcularCaixa(AnelPoligonal anel)
        {
            Caixa caixa = CaixaVazia();
            foreach (var ponto in anel.Pontos)
            {
                Incluir(ref caixa, ponto);
            }
            return caixa;
        }

        /// <summary>
        /// Covers every ring of the region, so any inner rings widen nothing beyond the outer
        /// bounds.
        /// </summary>
        private static Caixa CalcularCaixaRegiao(RegiaoNfp regiao)
        {
            Caixa caixa = CaixaVazia();
            foreach (var anel in regiao.Aneis)
            {
                foreach (var ponto in anel.Pontos)
                {
                    Incluir(ref caixa, ponto);
                }
            }
            return caixa;
        }

        /// <summary>
        /// Passes the placed piece's base contour with its angle and offset instead of its final
        /// ring, letting the service build the no-fit region from both pieces' base shapes and
        /// angles.
        /// </summary>
        private RegiaoNfp NfpContraPosicionada(
            OrigemDoContorno posicionada, AnelPoligonal baseMovel, double anguloMovel, double espacamentoMm)
        {
            return _servicoNfp.CalcularNfpPorAnguloRelativo(posicionada.Base, posicionada.Angulo,
                posicionada.Dx, posicionada.Dy, baseMovel, anguloMovel, espacamentoMm);
        }

        /// <summary>
        /// Allows 0.01 of slack on every side, so a box that matches the outer one up to rounding
        /// still counts as inside.
        /// </summary>
        private static bool CaixaCabeDentro(Caixa interna, Caixa externa)
        {
            const double tolerancia = 0.01;
            return interna.MinX >= externa.MinX - tolerancia
                && interna.MaxX <= externa.MaxX + tolerancia
                && interna.MinY >= externa.MinY - tolerancia
                && interna.MaxY <= externa.MaxY + tolerancia;
        }

        /// <summary>
        /// Scans every vertex of every ring for the lowest, then leftmost one; returns null only
        /// when the region has no points.
        /// </summary>
        private static Ponto2D? MelhorPontoDaRegiao(RegiaoNfp regiao)
        {
            Ponto2D? melhor = null;
            foreach (var anel in regiao.Aneis)
            {
                foreach (var ponto in anel.Pontos)
                {
                    if (!melhor.HasValue || EhMelhorPosicao(ponto, melhor.Value.X, melhor.Value.Y))
                    {
                        melhor = ponto;
                    }
                }
            }
            return melhor;
        }

        /// <summary>
        /// Candidates with the same angle and the same rotated contour object compare by raw
        /// offset. Otherwise criterion 1 compares the vertical centre and any other value compares
        /// the top edge, within 1e-6, with the smaller left edge breaking ties. For example, offset
        /// Y 10 with top 50 (60) beats offset Y 0 with top 80 (80).
        /// </summary>
        private static bool EhMelhorEntreAngulos(CandidatoDePosicao candidato, CandidatoDePosicao melhor, int criterio)
        {
            if (candidato.AnguloGraus == melhor.AnguloGraus
                && ReferenceEquals(candidato.ContornoRotacionado, melhor.ContornoRotacionado))
            {
                return EhMelhorPosicao(new Ponto2D(candidato.DeltaX, candidato.DeltaY), melhor.DeltaX, melhor.DeltaY);
            }

            Caixa caixaCandidato = CalcularCaixa(candidato.ContornoRotacionado);
            Caixa caixaMelhor = CalcularCaixa(melhor.ContornoRotacionado);
            double yCandidato = candidato.DeltaY + (criterio == 1
                ? (caixaCandidato.MinY + caixaCandidato.MaxY) / 2.0
                : caixaCandidato.MaxY);
            double yMelhor = melhor.DeltaY + (criterio == 1
                ? (caixaMelhor.MinY + caixaMelhor.MaxY) / 2.0
                : caixaMelhor.MaxY);
            if (Math.Abs(yCandidato - yMelhor) > 1e-06)
            {
                return yCandidato < yMelhor;
            }
            return candidato.DeltaX + caixaCandidato.MinX < melhor.DeltaX + caixaMelhor.MinX;
        }

        /// <summary>
        /// Lower Y wins first and then lower X. Comparison is exact, with no tolerance.
        /// </summary>
        private static bool EhMelhorPosicao(Ponto2D candidato, double melhorX, double melhorY)
        {
            if (candidato.Y != melhorY)
            {
                return candidato.Y < melhorY;
            }
            return candidato.X < melhorX;
        }

        /// <summary>
        /// Origin of a placed piece as base contour, rotation and translation, in the form
        /// NfpContraPosicionada passes to the service.
        /// </summary>
        private struct OrigemDoContorno
        {
            public readonly AnelPoligonal Base;
            public readonly double Angulo;
            public readonly double Dx;
            public readonly double Dy;

            public OrigemDoContorno(AnelPoligonal contornoBase, double angulo, double dx, double dy)
            {
                Base = contornoBase;
                Angulo = angulo;
                Dx = dx;
                Dy = dy;
            }
        }

        /// <summary>
        /// DeltaX and DeltaY translate ContornoRotacionado into place. IndiceDoFuro stays -1 unless
        /// DentroDeFuro is set.
        /// </summary>
        private class CandidatoDePosicao
        {
            public double AnguloGraus;
            public double DeltaX;
            public double DeltaY;
            public AnelPoligonal ContornoRotacionado = null!;
            public bool DentroDeFuro;
            public int IndiceDoFuro = -1;
        }

        /// <summary>
        /// Axis-aligned bounding box; CaixaVazia gives the inverted starting value.
        /// </summary>
        private struct Caixa
        {
            public double MinX;
            public double MinY;
            public double MaxX;
            public double MaxY;
        }

        /// <summary>
        /// Ties a no-fit region to the placed piece it came from, so the cavity search can filter
        /// by that piece's box, test against its final ring and recognise the hole owner.
        /// </summary>
        private struct NfpComOrigem
        {
            public RegiaoNfp Nfp;
            public Caixa CaixaOrigem;
            public AnelPoligonal ContornoFinal;
            public int IndicePosicionado;
        }
    }
}
