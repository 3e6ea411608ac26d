/*
 * Works out how much cutting material one order consumes, per knife and per material code, and
 * compares each figure with the PCP value. The order's cutting items are grouped by material code.
 * Each knife's items become piece copies, and depending on the order's flags they are then nested
 * knife by knife, per material on scraps, on the roll and on fold plates, or only checked in
 * conference mode. The order object also carries per-run state: EstoqueRestante is filled at the
 * start, and the attempt callback, forced attempt, saved starting point and attempt list are set
 * before each material's production nesting and cleared after it. Cancellation is checked between
 * materials, between knives and after each nesting call, and a partial result is returned once it
 * is seen.
 */
using BrineZo.Application;
using BrineZo.Domain;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace BridaRix
{
    public partial class EncaixeDoMapaService
    {
        /// <summary>
        /// Builds a fresh result and fills its warnings, knife rows, material reports and used
        /// scraps as it goes. It also writes several fields on pedido, so the order object changes
        /// as a side effect.
        /// </summary>
        private Domain.Consumo.ResultadoDoEncaixeDoMapa CalcularInterno(Pedido pedido, IProgress<string> progresso, CancellationToken cancelamento)
        {
            Domain.Consumo.ResultadoDoEncaixeDoMapa resultado = new Domain.Consumo.ResultadoDoEncaixeDoMapa();
            // Times the whole run, and the elapsed seconds are stored in the result just before it
            // is returned.
            Stopwatch cronometro = Stopwatch.StartNew();

            // Estoque de sobras: só o que ainda está DISPONÍVEL, em cópias
            // das quantidades.
            pedido.EstoqueRestante = (pedido.DoEstoque ?? new Dictionary<string, Domain.Consumo.QuantidadeDeReposicao>()).Where(kv => kv.Value != null && kv.Value.Direito + kv.Value.Esquerdo > 0).ToDictionary(kv => kv.Key, kv => new Domain.Consumo.QuantidadeDeReposicao { Numeracao = kv.Value.Numeracao, Direito = kv.Value.Direito, Esquerdo = kv.Value.Esquerdo }, StringComparer.Ordinal);
            // Only size rows with a positive pair count are kept, and a null grid becomes empty.
            // The same list feeds MontarCopias for every knife and the pair total used by
            // conference mode.
            List<Domain.Consumo.ItemDaGrade> grade = (pedido.Mapa.Grade ?? new List<Domain.Consumo.ItemDaGrade>()).Where(g => g.Pares > 0).ToList();
            List<Domain.Consumo.ItemDoMapa> itens = pedido.Mapa.ItensDeCorte().ToList();
            // Items rejected by EntraNoEncaixe are not processed any further and only leave a
            // warning.
            foreach (var ignorado in itens.Where(i => !EntraNoEncaixe(i)))
            {
                resultado.Avisos.Add(ignorado.Codigo + " " + ignorado.Faca + ": unidade " + ignorado.Unidade + " não é de corte (só ML e M2) - não encaixada.");
            }
            // Um lote por código de material. Com pedido.Codigos, só os itens
            // desses códigos rodam.
            List<IGrouping<string, Domain.Consumo.ItemDoMapa>> materiaisDoLote = itens.Where(EntraNoEncaixe).Where(i => pedido.Codigos == null || pedido.Codigos.Contains(i.Codigo ?? "")).GroupBy(i => i.Codigo ?? "", StringComparer.OrdinalIgnoreCase).ToList();
            if (pedido.Conferencia)
            {
                // Conference checking runs once, over every selected item of every material,
                // before any material is processed.
                ConferirLista(pedido, materiaisDoLote.SelectMany(g => g).ToList(), resultado.Avisos);
            }
            // These two collections are created once and passed to MontarCopias for every knife of
            // every material, so whatever they hold carries over from one material to the next.
            HashSet<string> girarUma = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<PecaParaEncaixe, PecaParaEncaixe> definicoes = new Dictionary<PecaParaEncaixe, PecaParaEncaixe>();
            // A 1-based material index used only in the progress label, as in "(2/5)".
            int materialAtual = 0;
            foreach (IGrouping<string, Domain.Consumo.ItemDoMapa> material in materiaisDoLote)
            {
                materialAtual++;
                // Checked before each material, so materials already reported stay in the result
                // when a cancel arrives.
                if (cancelamento.IsCancellationRequested)
                {
                    resultado.Cancelado = true;
                    break;
                }
                Domain.Consumo.ItemDoMapa primeiro = material.First();
                Domain.Consumo.MaterialDeCorte configuracao = pedido.MaterialDe(primeiro);
                ConfiguracaoDeNesting configuracaoMaterial = ConfiguracaoDo(configuracao);
                // Camadas: forçadas pelo operador ou as do cadastro do material.
                int camadasForcadas;
                // Example: an operator override of 0 becomes 1 through Math.Max, and with no
                // override for this key the registered layer count is used, also raised to at
                // least 1. The lookup uses material.Key under the dictionary's own comparer.
                int camadas = Math.Max(1, pedido.CamadasForcadas != null && pedido.CamadasForcadas.TryGetValue(material.Key, out camadasForcadas) ? camadasForcadas : configuracao.Camadas);

                // Retalhos do material - SÓ no modo "material".
                List<Domain.Consumo.PlacaDeRetalho> retalhos = pedido.PorMaterial ? Domain.Consumo.PlacaDeRetalho.DoMaterial(pedido.Mapa?.Retalhos, material.Key) : new List<Domain.Consumo.PlacaDeRetalho>();
                // Com retalhos, o enfesto usa as camadas escolhidas para os
                // retalhos, nos retalhos e no rolo.
                if (retalhos.Count > 0)
                {
                    // Example: the register says 4 layers and the scraps window chose 2, so a
                    // warning is added and 2 layers are used for both the scraps and the roll. A
                    // null map gives 1.
                    int camadasDoEstoque = Math.Max(1, pedido.Mapa?.CamadasDosRetalhos(material.Key, camadas) ?? 1);
                    if (camadasDoEstoque != camadas)
                    {
                        resultado.Avisos.Add($"Material {material.Key}: com retalhos do almoxarifado - enfesto de {camadasDoEstoque} camada(s) nos retalhos e no rolo " + $"(escolhido na janela dos retalhos; o cadastro diz {camadas}).");
                    }
                    camadas = camadasDoEstoque;
                }

                // One service instance per material, shared by every nesting call for that
                // material (per knife, scraps, production, fold plates and complement).
                ServicoDeNfp servico = new ServicoDeNfp();
                string etapa = $"Material {material.Key} ({materialAtual}/{materiaisDoLote.Count})";
                // EnfestoEmDobra needs more than one layer and the code listed in the order. The
                // unit is reported as M2 as soon as any item of the material is in square metres.
                Domain.Consumo.ResultadoDoMaterial relatorio = new Domain.Consumo.ResultadoDoMaterial
                {
                    Codigo = material.Key, Material = primeiro.Material, LarguraMm = configuracao.LarguraMm, Camadas = camadas, EnfestoEmDobra = camadas > 1 && pedido.EnfestoEmDobra != null && pedido.EnfestoEmDobra.Contains(material.Key), Facas = material.Count(), MlPcp = material.Sum(i => i.PcpEmMl(configuracao.LarguraMm)), Unidade = material.Any(i => Domain.Consumo.UnidadesDeConsumo.EhMetroQuadrado(i.Unidade)) ? "M2" : "ML"
                };
                List<PecaParaEncaixe> todasDoMaterial = new List<PecaParaEncaixe>();
                List<PecaParaEncaixe> complementoDoMaterial = new List<PecaParaEncaixe>();
                int necessariasDoMaterial = 0;
                int cortadasDoMaterial = 0;
                // De qual faca veio cada cópia do encaixe.
                Dictionary<PecaParaEncaixe, Domain.Consumo.OrigemDaCopia> origens = new Dictionary<PecaParaEncaixe, Domain.Consumo.OrigemDaCopia>();
                // Becomes false when any knife has no linked piece, finds no pieces, or is missing
                // numbered drawings. This later adds a note that marks the material Incompleto.
                bool tudoNoDesenho = true;
                // Summed piece area in mm², used only for the utilization percentages near the
                // end.
                double totalDoMaterial = 0.0;
                int facaAtual = 0;
                foreach (Domain.Consumo.ItemDoMapa item in material)
                {
                    facaAtual++;
                    Domain.Consumo.ResultadoDaFaca linha = new Domain.Consumo.ResultadoDaFaca { Item = item, Camadas = camadas, MlPcp = item.PcpEmMl(configuracao.LarguraMm), LarguraMm = configuracao.LarguraMm };
                    // The row is added before any work, so it stays in the result even if this
                    // knife is cancelled.
                    resultado.Facas.Add(linha);

                    // The copies are the pieces of one layer, and the complement holds pieces cut
                    // in a single layer. semNumero lists the sizes without a contour, and the
                    // counts give the pieces needed and actually cut.
                    List<PecaParaEncaixe> copias = MontarCopias(pedido, item, grade, camadas, origens, definicoes, girarUma, resultado.Avisos, out List<PecaParaEncaixe> complemento, out List<string> semNumero, out int necessariasDaFaca, out int cortadas, out Domain.Consumo.DetalheDaFaca detalhe);
                    linha.Detalhe = detalhe;
                    if (detalhe.DoEstoque != null && detalhe.DoEstoque.Count > 0)
                    {
                        // Peças atendidas pelo estoque de sobras saem do encaixe.
                        List<Domain.Consumo.SobraUsada> posta = detalhe.DoEstoque.Select(q => new Domain.Consumo.SobraUsada { GuidDoMapa = pedido.Mapa?.Guid, Mapa = pedido.Mapa?.Mapa, Faca = item.Faca, Codigo = item.Codigo, Material = item.Material, TipoDePeca = item.TipoDePeca, Numeracao = q.Numeracao, Direito = q.Direito, Esquerdo = q.Esquerdo }).ToList();
                        resultado.SobrasUsadas.AddRange(posta);
                        // The count in the warning is the sum of right and left pieces over all
                        // records of this knife.
                        resultado.Avisos.Add($"{item.Codigo} {item.Faca}: {posta.Sum(u => u.Direito + u.Esquerdo)} peça(s) do estoque de sobras, fora do encaixe " + $"({string.Join(", ", posta.Select(u => $"nº {u.Numeracao} {Domain.Consumo.EstoqueDeSobras.Lados(u.Direito, u.Esquerdo)}"))}).");
                    }
                    // Área das peças da faca (cópias × camadas + complemento) -
                    // só para o aproveitamento.
                    double areaDaFaca = copias.Sum(c => c.Contorno.AreaAbsoluta()) * camadas + complemento.Sum(c => c.Contorno.AreaAbsoluta());
                    totalDoMaterial += areaDaFaca;
                    // A null return means nothing suspicious was found. Otherwise the text goes
                    // both to the warnings and to the row.
                    string suspeita = ConferirPecaContraPcp(item, areaDaFaca, configuracao.LarguraMm, detalhe);
                    if (suspeita != null)
                    {
                        resultado.Avisos.Add(suspeita);
                        linha.PecaSuspeita = suspeita;
                    }
                    linha.Pecas = copias.Count;
                    linha.PecasComplemento = complemento.Count;
                    complementoDoMaterial.AddRange(complemento);
                    linha.PecasNecessarias = necessariasDaFaca;
                    linha.PecasCortadas = cortadas;
                    necessariasDoMaterial += necessariasDaFaca;
                    cortadasDoMaterial += cortadas;
                    todasDoMaterial.AddRange(copias);

                    // The counts and copies were already added to the material totals above, so a
                    // knife skipped here still counts toward the material.
                    if (string.IsNullOrWhiteSpace(item.TipoDePeca))
                    {
                        linha.Situacao = Domain.Consumo.SituacaoDoEncaixe.NaoAvaliado;
                        linha.Mensagem = "Sem peça do desenho vinculada a esta faca.";
                        tudoNoDesenho = false;
                        continue;
                    }
                    // Nothing from the drawing and nothing from the complement means the knife is
                    // incomplete. The remaining steps, including per-knife nesting, are skipped.
                    if (copias.Count == 0 && complemento.Count == 0)
                    {
                        linha.Situacao = Domain.Consumo.SituacaoDoEncaixe.Incompleto;
                        linha.Mensagem = "Nenhuma peça desta faca encontrada no desenho.";
                        tudoNoDesenho = false;
                        continue;
                    }

                    // Faltou desenho numerado em relação à quantidade do PCP.
                    if (semNumero.Count > 0)
                    {
                        tudoNoDesenho = false;
                    }

                    // Conferência: só confere as peças do desenho contra o PCP,
                    // sem encaixar nada.
                    if (pedido.Conferencia)
                    {
                        // Total pairs across the grid, shown in the message as pieces per pair ×
                        // pairs.
                        int par = grade.Sum(g => g.Pares);
                        // The original PCP material is appended only when the item has one.
                        string ancoraOriginal = string.IsNullOrWhiteSpace(item.MaterialOriginal) ? "" : (" · material no PCP: " + item.CodigoOriginal + " " + item.MaterialOriginal).TrimEnd();
                        // In conference mode the status depends only on missing numbered drawings.
                        // When PorFaca is also set, the nesting below overwrites this status and
                        // message.
                        linha.Situacao = semNumero.Count > 0 ? Domain.Consumo.SituacaoDoEncaixe.Incompleto : Domain.Consumo.SituacaoDoEncaixe.Completo;
                        linha.Mensagem = $"Conferência: {linha.PecasNecessarias} peça(s) ({item.PecasPorPar.GetValueOrDefault()}/par × {par} par(es)), " + (semNumero.Count > 0 ? $"{copias.Count + complemento.Count} no desenho - FALTAM os números {string.Join(", ", semNumero)}" : $"todas no desenho ({detalhe?.CortadasDireito ?? 0} D + {detalhe?.CortadasEsquerdo ?? 0} E)") + ancoraOriginal + ".";
                    }

                    // Encaixe da faca (modo faca a faca), com o complemento em
                    // uma camada.
                    if (pedido.PorFaca)
                    {
                        // Breaking here leaves the knife loop. The material report is still built
                        // below, and the material loop then stops.
                        if (cancelamento.IsCancellationRequested)
                        {
                            resultado.Cancelado = true;
                            break;
                        }
                        string etapaDaFaca = $"{etapa} · faca {facaAtual}/{material.Count()} ({Domain.Consumo.LeituraDeFaca.NomeDaPeca(item.Faca)})";
                        string etiquetaDaFaca = material.Key + " · " + Domain.Consumo.LeituraDeFaca.NomeDaPeca(item.Faca);
                        var cronometroDaFaca = Stopwatch.StartNew();
                        // Nested as one layer with no length ceiling, and the layer count is
                        // applied afterwards in the ML sum.
                        var faixa = EncaixarERegistrar(pedido, copias, configuracao, configuracaoMaterial, servico, etapaDaFaca, etiquetaDaFaca, origens, progresso, cancelamento, "após a faca", 1, null);
                        // Skipped (null) once a cancel is seen. A knife with complement pieces but
                        // no complement result therefore counts as cancelled on the next line.
                        var faixaDoComplemento = cancelamento.IsCancellationRequested ? null : EncaixarERegistrar(pedido, complemento, configuracao, configuracaoMaterial, servico, etapaDaFaca + " · corte complementar (1 camada)", etiquetaDaFaca + " · complemento", origens, progresso, cancelamento, "após o complemento da faca", 1, null);
                        bool canceladoDaFaca = faixa?.Resultado.Cancelado == true || faixaDoComplemento?.Resultado.Cancelado == true || (complemento.Count > 0 && faixaDoComplemento == null);
                        linha.Segundos = cronometroDaFaca.Elapsed.TotalSeconds;
                        linha.Encaixadas = faixa?.Resultado.Posicionadas.Count ?? 0;
                        linha.EncaixadasComplemento = faixaDoComplemento?.Resultado.Posicionadas.Count ?? 0;
                        linha.MlComplemento = faixaDoComplemento?.ConsumoEmMetrosLineares;
                        // Example: a 1.2 ML strip over 3 layers plus a 0.4 ML complement gives 3.6
                        // + 0.4 = 4.0 ML. No anchoring is added at knife level.
                        double mlDaFaca = (faixa?.ConsumoEmMetrosLineares ?? 0.0) * camadas + (faixaDoComplemento?.ConsumoEmMetrosLineares ?? 0.0);
                        linha.MlCalculado = mlDaFaca;
                        linha.Encaixe = faixa;
                        linha.Complemento = faixaDoComplemento;
                        // Utilization comes from the main strip, and from the complement when
                        // there was no main strip.
                        linha.Aproveitamento = faixa != null ? faixa.Aproveitamento : faixaDoComplemento?.Aproveitamento;
                        linha.Situacao = Domain.Consumo.ComparacaoComPcp.Avaliar(mlDaFaca, linha.MlPcp, pedido.ToleranciaPercentual, out double? diferencaDaFaca);
                        linha.Diferenca = diferencaDaFaca;
                        int naoEncaixadasDaFaca = (faixa?.Resultado.NaoEncaixadas.Count ?? 0) + (faixaDoComplemento?.Resultado.NaoEncaixadas.Count ?? 0);
                        List<string> notasDaFaca = new List<string>();
                        if (canceladoDaFaca) notasDaFaca.Add("cancelado - números parciais");
                        if (naoEncaixadasDaFaca > 0) notasDaFaca.Add($"{naoEncaixadasDaFaca} peça(s) não couberam na largura");
                        if (semNumero.Count > 0) notasDaFaca.Add("sem contorno no(s) número(s) " + string.Join(", ", semNumero));
                        // Any note downgrades the row to Incompleto, whatever the PCP comparison
                        // said.
                        if (notasDaFaca.Count > 0) linha.Situacao = Domain.Consumo.SituacaoDoEncaixe.Incompleto;
                        linha.Mensagem = MensagemDaComparacao(linha.Situacao, diferencaDaFaca, notasDaFaca) + TextoDoEnfesto(camadas, necessariasDaFaca, cortadas, complemento.Count, linha.MlComplemento);
                        if (canceladoDaFaca)
                        {
                            resultado.Cancelado = true;
                            break;
                        }
                    }
                }
                relatorio.Pecas = todasDoMaterial.Count;
                relatorio.PecasComplemento = complementoDoMaterial.Count;
                relatorio.PecasNecessarias = necessariasDoMaterial;
                relatorio.PecasCortadas = cortadasDoMaterial;
                // The material report is added even when a knife was cancelled, so its counts show
                // partial work.
                resultado.Materiais.Add(relatorio);

                // Example: 4 layers, 10 pieces needed and 20 or more cut triggers the warning,
                // unless exact quantity was requested.
                if (camadas > 1 && !pedido.QuantidadeExata && necessariasDoMaterial > 0 && cortadasDoMaterial >= 2 * necessariasDoMaterial)
                {
                    resultado.Avisos.Add($"Material {material.Key}: enfesto de {camadas} camadas para poucos pares - {cortadasDoMaterial} peças cortadas para " + $"{necessariasDoMaterial} e o arquivo traz só 1/{camadas} das peças de cada par. Para conferir montagens, " + "use 1 camada (lista de materiais desta janela) ou \"Quantidade exata\".");
                }

                // Stops before any material nesting, leaving this material with only its counts.
                if (resultado.Cancelado)
                {
                    break;
                }

                bool semPecasParaEncaixar = todasDoMaterial.Count == 0 && complementoDoMaterial.Count == 0;
                // Materials not nested as a whole, or with no pieces at all, end here as
                // NaoAvaliado and are still passed to Avisar.
                if (!pedido.PorMaterial || semPecasParaEncaixar)
                {
                    relatorio.Situacao = Domain.Consumo.SituacaoDoEncaixe.NaoAvaliado;
                    relatorio.Mensagem = semPecasParaEncaixar ? "Nenhuma peça para encaixar." : "Encaixe por material não pedido.";
                    Avisar(pedido, relatorio);
                    continue;
                }

                Stopwatch cronometroDoMaterial = Stopwatch.StartNew();

                // Ancoragem em cada ponta de cada placa: a do cadastro do
                // material ou a do pedido.
                double ancoragemMm = Math.Max(0.0, configuracao.AncoragemMm ?? pedido.AncoragemMm);
                // Two ends per plate, converted to ML. Example: 10 mm gives 2 × 10 / 1000 = 0.02
                // ML.
                double ancoragemPorPlacaMl = 2.0 * ancoragemMm / 1000.0;
                // Teto do encaixe: PCP + tolerância, quando pedido.
                double? tetoDeMetrosDoMaterial = pedido.PararAcimaDoPcp && relatorio.MlPcp > 0 ? relatorio.MlPcp * (1.0 + Math.Abs(pedido.ToleranciaPercentual) / 100.0) : (double?)null;
                // The ceiling applies to one plate. Example: 52.5 / 3 layers − 0.02 = 17.48 ML,
                // which LimiteEmMm then converts.
                double? tetoDoMaterial = tetoDeMetrosDoMaterial.HasValue ? LimiteEmMm(tetoDeMetrosDoMaterial.Value / camadas - ancoragemPorPlacaMl) : (double?)null;
                List<Domain.Consumo.EncaixeEmRetalho> encaixesEmRetalhos = new List<Domain.Consumo.EncaixeEmRetalho>();

                // Com retalhos, a demanda é atendida primeiro nos retalhos; o
                // que sobra roda no rolo.
                List<PecaParaEncaixe> pecasDoRolo = todasDoMaterial;
                bool retalhoCancelado = false;
                if (retalhos.Count > 0 && todasDoMaterial.Count > 0)
                {
                    // Scraps are filled first and their nestings collected into
                    // encaixesEmRetalhos. Only the pieces that did not fit come back for the roll.
                    pecasDoRolo = EncaixarRetalhosPelaDemanda(pedido, todasDoMaterial, retalhos, camadas, configuracaoMaterial, servico, etapa, material.Key, ancoragemMm, progresso, cancelamento, encaixesEmRetalhos, out retalhoCancelado);
                }
                if (pedido.AoMelhorarTentativa != null)
                {
                    string codigoAtual = material.Key;
                    int camadasAtual = camadas;
                    // The code and layer count are copied into locals for the closure. The
                    // reported ML adds one plate's anchoring and multiplies by layers. Exceptions
                    // thrown by the callback are caught and ignored, so the nesting goes on.
                    pedido.TentativaDoMaterial = new Action<ResultadoEncaixeEmFaixa>(r =>
                    {
                        try
                        {
                            pedido.AoMelhorarTentativa(codigoAtual, (r.ConsumoEmMetrosLineares + ancoragemPorPlacaMl) * camadasAtual);
                        }
                        catch
                        {
                        }
                    });
                }
                pedido.TentativaForcada = pedido.TentativaEscolhida != null && pedido.TentativaEscolhida.TryGetValue(material.Key, out string escolhida) ? escolhida : null;
                // Partida gravada da busca para este material.
                Domain.Consumo.PartidaDaBusca partidaCompartilhada = pedido.BuscaOtimizada && pedido.BuscaAPartirDoGravado && pedido.TentativaForcada == null && pedido.PartidasGravadas != null && pedido.PartidasGravadas.TryGetValue((material.Key ?? "").Trim(), out Domain.Consumo.PartidaDaBusca partidaDoMaterial) ? partidaDoMaterial : null;
                pedido.PartidaDoMaterial = partidaCompartilhada;
                // A fresh list collects the attempts made while EncaixarProducao runs for this
                // material.
                pedido.TentativasRegistradas = new List<Domain.Consumo.TentativaFeita>();
                // Skipped (null) when the scraps step was cancelled or nothing is left for the
                // roll.
                ResultadoEncaixeEmFaixa resultadoOriginal = retalhoCancelado || pecasDoRolo.Count == 0 ? null : EncaixarProducao(pedido, pecasDoRolo, configuracao, configuracaoMaterial, servico, etapa + " · encaixe conjunto (produção)" + (encaixesEmRetalhos.Count > 0 ? " · sobra dos retalhos no rolo" : ""), material.Key + " · conjunto", origens, progresso, cancelamento, "após o material", tetoDoMaterial);
                // ML por tentativa: comprimento do encaixe mais a ancoragem da
                // placa, escalado pelas camadas.
                pedido.TentativaDoMaterial = null;
                foreach (Domain.Consumo.TentativaFeita tentativa in pedido.TentativasRegistradas)
                {
                    // Example: 17000 mm + 2 × 10 mm = 17020 mm, divided by 1000 and multiplied by
                    // 3 layers gives 51.06 ML.
                    tentativa.MlEstimado = Math.Round(((double)tentativa.ComprimentoMm + 2.0 * ancoragemMm) / 1000.0 * camadas, 4);
                    // An attempt is marked as used when its name matches the chosen order exactly,
                    // with case counting.
                    tentativa.Usada = resultadoOriginal != null && string.Equals(tentativa.Nome, resultadoOriginal.OrdemEscolhida, StringComparison.Ordinal);
                }
                relatorio.Tentativas = pedido.TentativasRegistradas;
                // These are reset so the next material does not inherit this material's attempt
                // state.
                pedido.TentativasRegistradas = null;
                pedido.TentativaForcada = null;
                pedido.PartidaDoMaterial = null;
                // A ordem de corte vencedora.
                if (resultadoOriginal?.OrdemUsada != null)
                {
                    relatorio.OrdemDaBusca = resultadoOriginal.OrdemUsada.Select(p => p.NomeParaLog).ToList();
                    relatorio.CriterioDaBusca = resultadoOriginal.CriterioUsado;
                }

                List<Domain.Consumo.EncaixeEmRetalho> placasDeDobra = new List<Domain.Consumo.EncaixeEmRetalho>();
                bool dobraCancelada = false;
                // A fold split happens only when the length plus both anchorings exceeds the plate
                // limit. Example: a 7500 mm strip plus 20 mm against a 6000 mm limit is split into
                // placasDeDobra.
                if (relatorio.EnfestoEmDobra && !retalhoCancelado && resultadoOriginal != null && !resultadoOriginal.Resultado.Cancelado && resultadoOriginal.ComprimentoUsadoMm + 2.0 * ancoragemMm > pedido.LimiteDePlacaMm)
                {
                    resultadoOriginal = DividirEmPlacasDeDobra(pedido, pecasDoRolo, resultadoOriginal, configuracao, configuracaoMaterial, servico, etapa, material.Key, ancoragemMm, origens, progresso, cancelamento, tetoDoMaterial, placasDeDobra, out dobraCancelada);
                }

                // O complemento recebe SÓ o que sobrou do teto, descontado o
                // material (com a ancoragem de cada placa).
                double? tetoDoComplemento = null;
                if (tetoDeMetrosDoMaterial.HasValue)
                {
                    bool materialEncaixou = (resultadoOriginal?.Resultado.Posicionadas.Count ?? 0) > 0;
                    double sobraDoMaterialEmML = materialEncaixou ? (resultadoOriginal.ConsumoEmMetrosLineares + ancoragemPorPlacaMl) * camadas : 0.0;
                    // Example: a ceiling of 52.5 ML minus (17.0 + 0.02) × 3 = 51.06 leaves 1.44,
                    // and minus one plate's anchoring gives 1.42 ML. The complement is single
                    // layer, so only one anchoring is subtracted. If the material placed nothing,
                    // the whole ceiling is available.
                    tetoDoComplemento = LimiteEmMm(tetoDeMetrosDoMaterial.Value - sobraDoMaterialEmML - ancoragemPorPlacaMl);
                }
                ResultadoEncaixeEmFaixa resultadoDoComplemento = cancelamento.IsCancellationRequested || retalhoCancelado ? null : EncaixarProducao(pedido, complementoDoMaterial, configuracao, configuracaoMaterial, servico, etapa + " · corte complementar (1 camada)", material.Key + " · complemento", origens, progresso, cancelamento, "após o complemento do material", tetoDoComplemento);
                // The material counts as cancelled if any step reported a cancel, or if complement
                // pieces existed but their nesting was skipped.
                bool canceladoNoMeio = retalhoCancelado || dobraCancelada || resultadoOriginal?.Resultado.Cancelado == true || resultadoDoComplemento?.Resultado.Cancelado == true || (complementoDoMaterial.Count > 0 && resultadoDoComplemento == null);
                relatorio.Segundos = cronometroDoMaterial.Elapsed.TotalSeconds;
                relatorio.Encaixe = resultadoOriginal;
                relatorio.Complemento = resultadoDoComplemento;
                relatorio.Origens = origens;
                relatorio.Retalhos = encaixesEmRetalhos;
                relatorio.RetalhosInformados = retalhos.Count;
                relatorio.PecasEmRetalhos = encaixesEmRetalhos.Sum(u => u.Encaixe.Resultado.Posicionadas.Count);
                relatorio.PlacasEmDobra = placasDeDobra;
                // Peças encaixadas: material + retalhos + placas de dobra.
                relatorio.Encaixadas = (resultadoOriginal?.Resultado.Posicionadas.Count ?? 0) + relatorio.PecasEmRetalhos + placasDeDobra.Sum(p => p.Encaixe.Resultado.Posicionadas.Count);
                relatorio.EncaixadasComplemento = resultadoDoComplemento?.Resultado.Posicionadas.Count ?? 0;

                bool materialEncaixado = (resultadoOriginal?.Resultado.Posicionadas.Count ?? 0) > 0;
                bool complementoEncaixado = (resultadoDoComplemento?.Resultado.Posicionadas.Count ?? 0) > 0;
                relatorio.AncoragemMm = ancoragemMm;
                // One plate's anchoring is added only when the complement actually placed pieces.
                relatorio.MlComplemento = resultadoDoComplemento == null ? (double?)null : resultadoDoComplemento.ConsumoEmMetrosLineares + (complementoEncaixado ? ancoragemPorPlacaMl : 0.0);
                // Consumo do material: (placa + ancoragem) × camadas, mais o
                // complemento e as placas de dobra.
                double mlDoEnfestoCalculado = ((resultadoOriginal?.ConsumoEmMetrosLineares ?? 0.0) + (materialEncaixado ? ancoragemPorPlacaMl : 0.0)) * camadas + relatorio.MlComplemento.GetValueOrDefault() + placasDeDobra.Sum(p => p.Encaixe.ComprimentoUsadoMm) / 1000.0 * camadas;
                // Example: a placed roll strip with 3 layers, a placed complement and 2 fold
                // plates gives 3 + 1 + 6 = 10 plates.
                int placasDoMaterial = (materialEncaixado ? camadas : 0) + (complementoEncaixado ? 1 : 0) + placasDeDobra.Count * camadas;
                relatorio.MlCalculado = mlDoEnfestoCalculado;
                // Falls back from the roll nesting to the complement, and then to the scraps'
                // combined utilization.
                relatorio.Aproveitamento = resultadoOriginal != null ? resultadoOriginal.Aproveitamento : resultadoDoComplemento != null ? resultadoDoComplemento.Aproveitamento : AproveitamentoDosRetalhos(encaixesEmRetalhos);
                // Either plate counts when its length plus both anchorings exceeds the limit.
                relatorio.PassouDoLimiteDePlaca = (materialEncaixado && resultadoOriginal.ComprimentoUsadoMm + 2.0 * ancoragemMm > pedido.LimiteDePlacaMm) || (complementoEncaixado && resultadoDoComplemento.ComprimentoUsadoMm + 2.0 * ancoragemMm > pedido.LimiteDePlacaMm);
                relatorio.Situacao = Domain.Consumo.ComparacaoComPcp.Avaliar(mlDoEnfestoCalculado, relatorio.MlPcp, pedido.ToleranciaPercentual, out double? diferenca);
                relatorio.Diferenca = diferenca;

                int naoEncaixadasDoMaterial = (resultadoOriginal?.Resultado.NaoEncaixadas.Count ?? 0) + (resultadoDoComplemento?.Resultado.NaoEncaixadas.Count ?? 0);
                if (retalhoCancelado)
                {
                    // When the scraps step was cancelled, no roll nesting ran, so every roll piece
                    // counts as not nested.
                    naoEncaixadasDoMaterial += pecasDoRolo.Count;
                }
                List<string> notasDoMaterial = new List<string>();
                if (canceladoNoMeio) notasDoMaterial.Add("cancelado - números parciais");
                if (naoEncaixadasDoMaterial > 0) notasDoMaterial.Add($"{naoEncaixadasDoMaterial} peça(s) não couberam");
                if (!tudoNoDesenho) notasDoMaterial.Add("faltam peças de alguma faca (ver linhas acima)");
                if (notasDoMaterial.Count > 0) relatorio.Situacao = Domain.Consumo.SituacaoDoEncaixe.Incompleto;
                relatorio.Mensagem = MensagemDaComparacao(relatorio.Situacao, diferenca, notasDoMaterial) + TextoDoEnfesto(camadas, necessariasDoMaterial, cortadasDoMaterial, complementoDoMaterial.Count, relatorio.MlComplemento);
                if (relatorio.MlPcp > 0 && totalDoMaterial > 0 && configuracao.LarguraMm > 0)
                {
                    // Example: 30,000,000 mm² / (50 ML × 1000 × 1500 mm) = 40%. The same area over
                    // the computed ML gives the nesting's utilization.
                    double aproveitamentoDoPcp = totalDoMaterial / (relatorio.MlPcp * 1000.0 * configuracao.LarguraMm);
                    double? aproveitamentoDoEncaixe = mlDoEnfestoCalculado > 0 ? totalDoMaterial / (mlDoEnfestoCalculado * 1000.0 * configuracao.LarguraMm) : (double?)null;
                    relatorio.AproveitamentoDoPcp = aproveitamentoDoPcp;
                    relatorio.Mensagem = relatorio.Mensagem + " Aproveitamento: PCP " + aproveitamentoDoPcp.ToString("0.0%", PtBr) + (aproveitamentoDoEncaixe.HasValue ? (", encaixe " + aproveitamentoDoEncaixe.Value.ToString("0.0%", PtBr) + ".") : ".");
                }
                // The attempt count is shown only when more than one cutting order was tried.
                if ((resultadoOriginal?.TentativasDeOrdem ?? 1) > 1)
                {
                    relatorio.Mensagem += $" Melhor de {resultadoOriginal.TentativasDeOrdem} tentativas (ordem \"{resultadoOriginal.OrdemEscolhida}\").";
                }
                relatorio.Mensagem += TextoDoLimiteDoPcp(resultadoOriginal, "") + TextoDoLimiteDoPcp(resultadoDoComplemento, " do complemento");
                if (ancoragemMm > 0 && placasDoMaterial > 0)
                {
                    // Example: 10 mm over 4 plates adds 0.0800 ML to the text.
                    relatorio.Mensagem += " Inclui ancoragem de " + ancoragemMm.ToString("0.#", PtBr) + " mm em cada ponta de cada placa " + $"({placasDoMaterial} placa(s), +" + (ancoragemPorPlacaMl * placasDoMaterial).ToString("0.0000", PtBr) + " ML).";
                }
                if (retalhos.Count > 0)
                {
                    relatorio.Mensagem += TextoDosRetalhos(retalhos, encaixesEmRetalhos, retalhoCancelado ? 0 : pecasDoRolo.Count, ancoragemMm) + TextoDasPlacasDosRetalhos(encaixesEmRetalhos, camadas);
                }
                if (relatorio.EnfestoEmDobra)
                {
                    // The roll strip counts as one extra plate when it placed pieces.
                    relatorio.Mensagem += placasDeDobra.Count > 0
                        ? $" Enfesto em dobra: {placasDeDobra.Count + (materialEncaixado ? 1 : 0)} placas de até " + (pedido.LimiteDePlacaMm / 1000.0).ToString("0.##", PtBr) + $" m, {camadas} camadas cada (um arquivo por placa)."
                        : $" Enfesto em dobra: 1 placa, {camadas} camadas.";
                }
                if (relatorio.PassouDoLimiteDePlaca)
                {
                    relatorio.Mensagem += relatorio.EnfestoEmDobra
                        ? " ⚠ A última placa passou do limite de " + (pedido.LimiteDePlacaMm / 1000.0).ToString("0.##", PtBr) + " m (alguma peça não coube numa placa)."
                        : " Comprimento acima do limite de placa (" + (pedido.LimiteDePlacaMm / 1000.0).ToString("0.##", PtBr) + " m): usar rolo.";
                }
                if (pedido.Estrategia != null && pedido.Estrategia.PorGrupo())
                {
                    // The assembly is described from the group of every copy and complement piece,
                    // found through origens.
                    relatorio.Mensagem += " Montagem " + pedido.Estrategia.Descrever(todasDoMaterial.Concat(complementoDoMaterial).Select(c => GrupoDaCopia(c, origens))) + ".";
                }
                Avisar(pedido, relatorio);

                // Stops after the report is complete, so the cancelled material is still reported.
                if (canceladoNoMeio)
                {
                    resultado.Cancelado = true;
                    break;
                }
            }

            if (pedido.Conferencia)
            {
                // The conference summary runs after all materials, including after a cancel.
                ResumirConferencia(resultado);
            }

            resultado.Segundos = cronometro.Elapsed.TotalSeconds;
            return resultado;
        }
    }
}
