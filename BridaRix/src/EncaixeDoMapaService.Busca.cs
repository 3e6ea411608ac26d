/*
 * Nests the copies of parts into a material strip of fixed width and records what happened in the
 * request's diagnostic log. EncaixarProducao chooses the assembly mode. It first captures a
 * benchmark case. It then nests everything at once with best-of-N, nests the strategy's blocks
 * concatenated in one fixed-order run, or nests each block separately and stacks the results along
 * the length. Each single run goes through EncaixarERegistrar, which times and logs it and keeps
 * pedido.TentativasRegistradas up to date through a callback. EncaixarComBusca drives the
 * optimized search, optionally seeded with a recorded starting order that OrdemDaPartida rebuilds
 * against the current copies.
 */
using System.Linq;

namespace BridaRix
{
    public partial class EncaixeDoMapaService
    {
        /// <summary>
        /// Builds the search options, tries to seed them from the recorded starting point, runs
        /// BuscaOtimizadaDeEncaixe and logs a summary. It returns the best layout found even when
        /// the search was cancelled.
        /// </summary>
        private static BrineZo.Domain.ResultadoEncaixeEmFaixa EncaixarComBusca(
            System.Collections.Generic.List<BrineZo.Domain.PecaParaEncaixe> pecas,
            double larguraMm,
            BrineZo.Domain.ConfiguracaoDeNesting config,
            BrineZo.Application.ServicoDeNfp servicoNfp,
            string rotulo,
            System.IProgress<string> progresso,
            System.Threading.CancellationToken cancelamento,
            int tentativas,
            BridaRix.Application.RegistroDeDiagnostico registro,
            System.TimeSpan tempo,
            System.Action<BrineZo.Domain.ResultadoEncaixeEmFaixa> aoMelhorar,
            System.Action<BrineZo.Domain.ResultadoEncaixeEmFaixa> aoTerminarTentativa,
            BridaRix.Domain.Consumo.PartidaDaBusca partida = null)
        {
            // Only sets with fewer than PecasDeUmEncaixePequeno copies get the no-improvement cap
            // MaximoSemMelhoraNaBusca; larger sets pass 0.
            BrineZo.Application.OpcoesDaBuscaOtimizada opcoes = new BrineZo.Application.OpcoesDaBuscaOtimizada
            {
                TempoMaximo = tempo,
                OrdensIniciais = tentativas,
                MaximoSemMelhora = pecas.Count < PecasDeUmEncaixePequeno ? MaximoSemMelhoraNaBusca : 0,
                AoTerminarOrdemInicial = estado =>
                {
                    // Every initial ordering is logged. Only orderings that EhTentativaDoPlano
                    // recognises are also passed to aoTerminarTentativa; the rest stay in the log
                    // only.
                    registro?.Linha($"    ordem de partida ({estado.OrdemEscolhida}): {DescreverTentativa(estado, false)}");
                    if (BrineZo.Application.EncaixeEmFaixa.EhTentativaDoPlano(estado.OrdemEscolhida)) aoTerminarTentativa?.Invoke(estado);
                },
                AoMelhorar = estado => aoMelhorar?.Invoke(estado),
            };

            // A usable starting point sets OrdemDePartida, and the log below then says best-of-N
            // is not redone. If it cannot be rebuilt, the reason is logged and the options keep
            // the plain best-of-tentativas start.
            if (partida != null)
            {
                int criterioDaPartida;
                string motivoDaPartida;
                System.Collections.Generic.List<BrineZo.Domain.PecaParaEncaixe> ordemDaPartida =
                    OrdemDaPartida(partida, pecas, out criterioDaPartida, out motivoDaPartida);
                // OrdemDaPartida returns null exactly when motivoDaPartida explains why the
                // recorded start no longer fits.
                if (ordemDaPartida != null)
                {
                    opcoes.OrdemDePartida = ordemDaPartida;
                    opcoes.CriterioDePartida = criterioDaPartida;
                    opcoes.NomeDaPartida = partida.Descrever();
                }
                else registro?.Linha($"    busca otimizada: a partida gravada não serve ({motivoDaPartida}) - faz o melhor de {tentativas} antes da busca");
            }

            // The wording depends only on whether OrdemDePartida ended up set. The search time
            // limit is shown in whole minutes.
            registro?.Linha(opcoes.OrdemDePartida != null
                ? $"    busca otimizada: partida = {opcoes.NomeDaPartida} (sem refazer o melhor de N), depois até {tempo.TotalMinutes:0} min de busca"
                : $"    busca otimizada: partida = melhor de {tentativas}, depois até {tempo.TotalMinutes:0} min de busca");
            // Search progress is turned into text prefixed with the strip label. With no string
            // reporter, the search gets no reporter either.
            System.IProgress<BrineZo.Application.ProgressoDaBuscaOtimizada> progressoDaBusca =
                progresso == null ? null : new ProgressoSincrono<BrineZo.Application.ProgressoDaBuscaOtimizada>(
                    p => progresso.Report(rotulo + ": " + p.Descrever()));
            BrineZo.Application.ResultadoDaBuscaOtimizada busca =
                new BrineZo.Application.BuscaOtimizadaDeEncaixe(servicoNfp)
                    .Buscar(pecas, larguraMm, config, opcoes, progressoDaBusca, cancelamento);
            if (registro != null)
            {
                // Reused plus computed pieces is the base for the reuse percentage, which is
                // printed only when it is above zero so there is no division by zero. For example,
                // 30 reused and 10 computed gives 75%.
                long pecasDoEstudo = busca.PecasReaproveitadas + busca.PecasCalculadas;
                // Total search time is split into the time spent on initial orderings and the
                // remainder spent searching. The length goes from the best initial result to the
                // final best.
                registro.Linha($"    busca otimizada: {busca.Avaliacoes} montagens ({busca.TempoDasOrdensIniciais.TotalSeconds:0} s de partida + " +
                    $"{(busca.Tempo - busca.TempoDasOrdensIniciais).TotalSeconds:0} s de busca), {busca.Melhorias} melhoria(s), " +
                    $"{busca.MelhorInicial:0.0} → {busca.Melhor.ComprimentoUsadoMm:0.0} mm" +
                    (pecasDoEstudo > 0 ? $", começo reaproveitado em {100.0 * busca.PecasReaproveitadas / pecasDoEstudo:0}% das peças" : "") +
                    (busca.Cancelada ? " - cancelada (fica a melhor até ali)" : ""));
            }
            return busca.Melhor;
        }

        /// <summary>
        /// Rebuilds a recorded starting order against the current copies. Either the recorded order
        /// is an explicit list of copy names, or it names one of the plan's tries. On failure it
        /// returns null and sets motivo.
        /// </summary>
        private static System.Collections.Generic.List<BrineZo.Domain.PecaParaEncaixe> OrdemDaPartida(
            BridaRix.Domain.Consumo.PartidaDaBusca partida,
            System.Collections.Generic.List<BrineZo.Domain.PecaParaEncaixe> pecas,
            out int criterio,
            out string motivo)
        {
            // Both out values get defaults so every return path leaves them assigned.
            criterio = 0;
            motivo = null;

            if (partida.Ordem != null && partida.Ordem.Count > 0)
            {
                // A different copy count means the recorded layout was made for another set of
                // copies, so it is rejected outright.
                if (partida.Ordem.Count != pecas.Count)
                {
                    motivo = $"o encaixe gravado tinha {partida.Ordem.Count} cópias, agora são {pecas.Count}";
                    return null;
                }
                // Cada nome da ordem gravada casa com uma cópia da lista atual (as que sobrarem do mesmo nome valem igual).
                System.Collections.Generic.Dictionary<string, System.Collections.Generic.Queue<BrineZo.Domain.PecaParaEncaixe>> restantes =
                    new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Queue<BrineZo.Domain.PecaParaEncaixe>>(System.StringComparer.Ordinal);
                // Queues copies per name in current list order, using ordinal case-sensitive
                // matching. A null name is stored under the empty string, the same key used for
                // null names in the recorded order.
                foreach (BrineZo.Domain.PecaParaEncaixe copia in pecas)
                {
                    System.Collections.Generic.Queue<BrineZo.Domain.PecaParaEncaixe> fila;
                    if (!restantes.TryGetValue(copia.NomeParaLog ?? "", out fila)) restantes[copia.NomeParaLog ?? ""] = fila = new System.Collections.Generic.Queue<BrineZo.Domain.PecaParaEncaixe>();
                    fila.Enqueue(copia);
                }
                System.Collections.Generic.List<BrineZo.Domain.PecaParaEncaixe> ordem = new System.Collections.Generic.List<BrineZo.Domain.PecaParaEncaixe>(pecas.Count);
                // Each recorded name takes the next unused copy of that name. For example,
                // recorded [A, B, A] against current A1, A2, B1 gives A1, B1, A2. Because the
                // counts match and each name consumes one copy, success uses every current copy
                // exactly once.
                foreach (string nome in partida.Ordem)
                {
                    System.Collections.Generic.Queue<BrineZo.Domain.PecaParaEncaixe> fila;
                    // A missing name, or more occurrences of it than current copies, makes the
                    // whole recorded order unusable.
                    if (!restantes.TryGetValue(nome ?? "", out fila) || fila.Count == 0)
                    {
                        motivo = $"a cópia \"{nome}\" do encaixe gravado não existe mais";
                        return null;
                    }
                    ordem.Add(fila.Dequeue());
                }
                // The criterion comes from the recorded starting point only when its explicit
                // order was used.
                criterio = partida.Criterio;
                return ordem;
            }

            // With no explicit order, the recorded try name is resolved by the plan, which also
            // sets criterio. A null return means the name is not one of the plan's tries.
            System.Collections.Generic.List<BrineZo.Domain.PecaParaEncaixe> doPlano = BrineZo.Application.EncaixeEmFaixa.OrdemDaTentativaPeloNome(pecas, partida.Tentativa, out criterio);
            if (doPlano == null) motivo = $"a tentativa \"{partida.Tentativa}\" não é do melhor de N";
            return doPlano;
        }

        /// <summary>
        /// Runs one nesting of a list of copies through Encaixar, logging start, end, warnings and
        /// unplaced copies, and recording finished tries into the request. A null or empty list
        /// returns null with nothing logged.
        /// </summary>
        private static BrineZo.Domain.ResultadoEncaixeEmFaixa EncaixarERegistrar(
            EncaixeDoMapaService.Pedido pedido,
            System.Collections.Generic.List<BrineZo.Domain.PecaParaEncaixe> pecas,
            BridaRix.Domain.Consumo.MaterialDeCorte material,
            BrineZo.Domain.ConfiguracaoDeNesting config,
            BrineZo.Application.ServicoDeNfp servicoNfp,
            string rotulo,
            string rotuloCurto,
            System.Collections.Generic.Dictionary<BrineZo.Domain.PecaParaEncaixe, BridaRix.Domain.Consumo.OrigemDaCopia> origens,
            System.IProgress<string> progresso,
            System.Threading.CancellationToken cancelamento,
            string momento,
            int tentativas = 1,
            double? limiteDoPcpMm = null)
        {
            if (pecas == null || pecas.Count == 0) return null;

            System.Diagnostics.Stopwatch tempoDaFaixa = System.Diagnostics.Stopwatch.StartNew();
            // The try count and the PCP limit appear in the start line only when more than one
            // ordering will be tried.
            pedido.Registro?.Linha($"início {rotulo}: {pecas.Count} cópias, largura {material.LarguraMm} mm" +
                (tentativas > 1 ? $", até {tentativas} tentativas de ordem" : "") +
                (tentativas > 1 && limiteDoPcpMm.HasValue ? $", limite do PCP {limiteDoPcpMm.Value:0.0} mm" : ""));
            // When the request keeps no try list, no callback is passed and tries are not
            // recorded.
            System.Collections.Generic.List<BridaRix.Domain.Consumo.TentativaFeita> registradas = pedido.TentativasRegistradas;
            BrineZo.Domain.ResultadoEncaixeEmFaixa faixa = Encaixar(
                pecas, material.LarguraMm, config, servicoNfp, rotulo, rotuloCurto, pedido.Previa, progresso, cancelamento, tentativas, pedido.Registro, limiteDoPcpMm,
                pedido.TentativaDoMaterial, pedido.TentativaForcada,
                registradas == null ? (System.Action<BrineZo.Domain.ResultadoEncaixeEmFaixa>)null : r =>
                {
                    // Results without an ordering name are ignored. Cancelled results are also
                    // ignored, except when the cancellation was the length-limit interruption;
                    // such cut-short tries are still recorded.
                    if (r == null || string.IsNullOrEmpty(r.OrdemEscolhida) || (r.Resultado.Cancelado && !r.InterrompidaNoLimite)) return;
                    // Any earlier entry with the same name is removed first, so each name appears
                    // once and the latest result replaces it.
                    registradas.RemoveAll(x => x.Nome == r.OrdemEscolhida);
                    // Lengths are rounded to 0.1 mm. LimiteMm stays 0 unless the try was
                    // interrupted, and a missing limit then counts as 0.
                    registradas.Add(new BridaRix.Domain.Consumo.TentativaFeita
                    {
                        Nome = r.OrdemEscolhida,
                        ComprimentoMm = System.Math.Round(r.ComprimentoUsadoMm, 1),
                        Interrompida = r.InterrompidaNoLimite,
                        Fora = r.Resultado.NaoEncaixadas.Count,
                        AbandonadaPelaMelhor = r.InterrompidaNoLimite && r.InterrompidaPelaMelhor,
                        LimiteMm = r.InterrompidaNoLimite ? System.Math.Round(r.LimiteDeComprimentoMm ?? 0, 1) : 0,
                    });
                },
                pedido.BuscaOtimizada,
                pedido.TempoDaBuscaOtimizada,
                pedido.PartidaDoMaterial);

            // The end line compares placed copies with the input count. Unplaced copies are
            // described with their origins, and a memory snapshot is taken under the momento
            // label.
            if (pedido.Registro != null)
            {
                pedido.Registro.Linha($"fim {rotulo}: {faixa.Resultado.Posicionadas.Count}/{pecas.Count} encaixadas, " +
                    $"{faixa.ComprimentoUsadoMm:0.0} mm, {tempoDaFaixa.Elapsed.TotalSeconds:0.0}s, {faixa.Tentativas} tentativa(s)");
                foreach (string aviso in faixa.Avisos) pedido.Registro.Linha($"    aviso do motor: {aviso}");
                BridaRix.Application.DiagnosticoDoEncaixe.DescreverNaoEncaixadas(pedido.Registro, faixa.Resultado.NaoEncaixadas, material.LarguraMm, origens, "    ");
                pedido.Registro.Memoria(momento);
            }
            return faixa;
        }

        /// <summary>
        /// Se a captura do benchmark está ativa, grava esta faixa de material como um caso do estudo, com o grupo de cada cópia.
        /// </summary>
        private static void CapturarParaBenchmark(
            EncaixeDoMapaService.Pedido pedido,
            System.Collections.Generic.List<BrineZo.Domain.PecaParaEncaixe> pecas,
            BridaRix.Domain.Consumo.MaterialDeCorte material,
            BrineZo.Domain.ConfiguracaoDeNesting config,
            string rotulo,
            System.Collections.Generic.Dictionary<BrineZo.Domain.PecaParaEncaixe, BridaRix.Domain.Consumo.OrigemDaCopia> origens,
            double? limiteDoPcpMm)
        {
            // Does nothing unless capture is active and there is at least one copy.
            if (!BrineZo.Application.CapturaDeBenchmark.Ativa || pecas == null || pecas.Count == 0) return;

            // The case label names the map and model when a map exists, otherwise only the model.
            string momento = (pedido.Mapa != null ? "Mapa " + pedido.Mapa.Mapa + " " + pedido.Modelo : pedido.Modelo);
            // The grouping function gives a null group to any copy with no known origin, including
            // when origens itself is null.
            BrineZo.Domain.CasoDeBenchmark caso = BrineZo.Domain.CasoDeBenchmark.Capturar(
                "Faixa",
                momento + " · " + material.Codigo + " " + material.Descricao + " · " + rotulo,
                "BridaRix - encaixe do mapa",
                pecas, config,
                p => (origens != null && origens.TryGetValue(p, out var origem) ? BridaRix.Domain.Consumo.EstrategiaDeMontagem.GrupoDe(origem.Item) : null));
            caso.LarguraMm = material.LarguraMm;
            caso.LimiteDoPcpMm = limiteDoPcpMm;
            // The recorded try count is at least 1. With no strategy, the case records
            // MelhorAproveitamento as its mode.
            caso.Tentativas = System.Math.Max(1, pedido.Tentativas);
            caso.Estrategia = pedido.Estrategia?.Modo.ToString() ?? BridaRix.Domain.Consumo.ModoDeMontagem.MelhorAproveitamento.ToString();

            // Gravar returns null on success and an error text otherwise, and that choice selects
            // the log line.
            string erro = BrineZo.Application.CapturaDeBenchmark.Gravar(caso);
            pedido.Registro?.Linha(erro == null
                ? $"benchmark: caso gravado ({pecas.Count} cópias, {caso.Moldes.Count} moldes) em {BrineZo.Application.CapturaDeBenchmark.Pasta}"
                : "benchmark: caso NÃO gravado - " + erro);
        }

        /// <summary>
        /// Escolhe a montagem pelo que o mapa pede: de uma vez, em blocos enfileirados um depois do outro, ou um bloco de cada vez.
        /// Sem estratégia por grupo, encaixa tudo de uma vez com o melhor de N do pedido.
        /// </summary>
        private static BrineZo.Domain.ResultadoEncaixeEmFaixa EncaixarProducao(
            EncaixeDoMapaService.Pedido pedido,
            System.Collections.Generic.List<BrineZo.Domain.PecaParaEncaixe> pecas,
            BridaRix.Domain.Consumo.MaterialDeCorte material,
            BrineZo.Domain.ConfiguracaoDeNesting config,
            BrineZo.Application.ServicoDeNfp servicoNfp,
            string rotulo,
            string rotuloCurto,
            System.Collections.Generic.Dictionary<BrineZo.Domain.PecaParaEncaixe, BridaRix.Domain.Consumo.OrigemDaCopia> origens,
            System.IProgress<string> progresso,
            System.Threading.CancellationToken cancelamento,
            string momento,
            double? limiteDoPcpMm = null)
        {
            // The benchmark case is captured before any nesting, whatever mode is chosen next.
            CapturarParaBenchmark(pedido, pecas, material, config, rotulo, origens, limiteDoPcpMm);

            BridaRix.Domain.Consumo.EstrategiaDeMontagem estrategia = pedido.Estrategia;
            // Without a per-group strategy, or with nothing to place, everything is nested at once
            // with at least one try.
            if (estrategia == null || !estrategia.PorGrupo() || pecas == null || pecas.Count == 0)
            {
                return EncaixarERegistrar(pedido, pecas, material, config, servicoNfp, rotulo, rotuloCurto, origens, progresso, cancelamento, momento, System.Math.Max(1, pedido.Tentativas), limiteDoPcpMm);
            }

            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<BrineZo.Domain.PecaParaEncaixe>>> blocos =
                AgruparPelaEstrategia(pecas, estrategia, origens);

            // A clone keeps ManterOrdemDasPecas out of the caller's configuration. Block runs
            // below use the default of one try because their order is fixed.
            BrineZo.Domain.ConfiguracaoDeNesting configDoBloco = config.Clonar();
            configDoBloco.ManterOrdemDasPecas = true;   // cada bloco sai como o PCP o pediu, peça por peça

            pedido.Registro?.Linha("estratégia de montagem: " + estrategia.Descrever(blocos.Select(g => g.Key)) + " (" +
                string.Join(", ", blocos.Select(g => g.Key + " " + g.Value.Count)) + ")");

            // In sequence mode, the blocks are concatenated in strategy order and nested in a
            // single fixed-order run.
            if (estrategia.Modo == BridaRix.Domain.Consumo.ModoDeMontagem.GruposEmSequencia)
            {
                System.Collections.Generic.List<BrineZo.Domain.PecaParaEncaixe> enfileirado = blocos.SelectMany(g => g.Value).ToList();
                return EncaixarERegistrar(pedido, enfileirado, material, configDoBloco, servicoNfp, rotulo + " · por grupo de peças", rotuloCurto, origens, progresso, cancelamento, momento);
            }

            // Um bloco de cada vez: cada um sai encaixado por si e é empilhado no fim do material.
            double folga = System.Math.Max(0, estrategia.FolgaEntreBlocosMm) + System.Math.Max(0, material.EspacamentoMm);
            // Accumulates the stacked blocks into one strip result of the material's width.
            BrineZo.Domain.ResultadoEncaixeEmFaixa juntada = new BrineZo.Domain.ResultadoEncaixeEmFaixa
            {
                LarguraMm = material.LarguraMm,
                Resultado = new BrineZo.Domain.ResultadoNesting(),
            };

            // partida is the running used length along the strip, and areaTotal sums the piece
            // areas of every nested block.
            double partida = 0;
            double areaTotal = 0;
            for (int b = 0; b < blocos.Count; b++)
            {
                System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<BrineZo.Domain.PecaParaEncaixe>> bloco = blocos[b];
                // If cancellation arrives before a block starts, that block and all later ones go
                // to the unplaced list.
                if (cancelamento.IsCancellationRequested)
                {
                    juntada.Resultado.Cancelado = true;
                    for (int r = b; r < blocos.Count; r++) juntada.Resultado.NaoEncaixadas.AddRange(blocos[r].Value);
                    break;
                }

                BrineZo.Domain.ResultadoEncaixeEmFaixa parcial = EncaixarERegistrar(
                    pedido, bloco.Value, material, configDoBloco, servicoNfp,
                    $"{rotulo} · bloco {b + 1}/{blocos.Count} ({bloco.Key})", rotuloCurto + " · " + bloco.Key,
                    origens, progresso, cancelamento, momento + " - bloco " + bloco.Key);
                // A null result only comes from an empty list, and that block is skipped.
                if (parcial == null) continue;

                // The first block with placements starts at 0. Later ones start after the previous
                // end plus the gap. For example, an end at 500 mm with a 10 mm gap shifts the next
                // block by 510 mm. If earlier blocks placed nothing, the next block still starts
                // at 0.
                double yPartida = juntada.Resultado.Posicionadas.Count > 0 ? partida + folga : 0;
                // Pieces are copied with only DeltaY shifted, so blocks stack along the length and
                // keep their own widths.
                foreach (BrineZo.Domain.PosicionamentoDePeca posicionada in parcial.Resultado.Posicionadas)
                {
                    juntada.Resultado.Posicionadas.Add(new BrineZo.Domain.PosicionamentoDePeca(
                        posicionada.Peca, posicionada.AnguloGraus, posicionada.DeltaX, posicionada.DeltaY + yPartida));
                }
                juntada.Resultado.NaoEncaixadas.AddRange(parcial.Resultado.NaoEncaixadas);
                juntada.Tentativas += parcial.Tentativas;
                foreach (string aviso in parcial.Avisos) juntada.Avisos.Add($"{bloco.Key}: {aviso}");
                areaTotal += parcial.AreaDasPecasMm2;
                // The running length advances only when the block placed something, so an
                // all-unplaced block adds no gap.
                if (parcial.Resultado.Posicionadas.Count > 0) partida = yPartida + parcial.ComprimentoUsadoMm;

                // When a block's own nesting was cancelled, its unplaced copies are already
                // merged, so only the blocks after it are added.
                if (parcial.Resultado.Cancelado)
                {
                    juntada.Resultado.Cancelado = true;
                    for (int r = b + 1; r < blocos.Count; r++) juntada.Resultado.NaoEncaixadas.AddRange(blocos[r].Value);
                    break;
                }
            }

            // Utilisation is area over width times length; for example, 1.8e6 mm² over 1500 × 2000
            // mm gives 0.6. The strip rectangle gets a length of at least 1 mm even when nothing
            // was placed.
            juntada.ComprimentoUsadoMm = partida;
            juntada.AreaDasPecasMm2 = areaTotal;
            juntada.Aproveitamento = partida > 0 ? areaTotal / (material.LarguraMm * partida) : 0;
            juntada.Faixa = new BrineZo.Domain.RetanguloChapa(material.LarguraMm, System.Math.Max(1, partida));
            pedido.Registro?.Linha($"blocos juntos ({rotulo}): {juntada.Resultado.Posicionadas.Count}/{pecas.Count} encaixadas, {partida:0.0} mm, folga {folga:0.#} mm");
            return juntada;
        }

        /// <summary>
        /// Separa as cópias nos blocos da estratégia, na ordem que ela dá. Grupo sem cópia fica de fora;
        /// dentro do bloco sai pela numeração (e depois da maior para a menor) ou só da maior para a menor.
        /// </summary>
        private static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<BrineZo.Domain.PecaParaEncaixe>>>
            AgruparPelaEstrategia(
                System.Collections.Generic.List<BrineZo.Domain.PecaParaEncaixe> pecas,
                BridaRix.Domain.Consumo.EstrategiaDeMontagem estrategia,
                System.Collections.Generic.Dictionary<BrineZo.Domain.PecaParaEncaixe, BridaRix.Domain.Consumo.OrigemDaCopia> origens)
        {
            // Each entry pairs a group name with its copies, in the order the strategy gives.
            System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<BrineZo.Domain.PecaParaEncaixe>>> blocos =
                new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<BrineZo.Domain.PecaParaEncaixe>>>();

            // Ordenar receives the group of every copy, repeats included, and yields the group
            // names in assembly order.
            foreach (string nome in estrategia.Ordenar(pecas.Select(copia => GrupoDaCopia(copia, origens))))
            {
                // Copies are matched to a name case-insensitively, by a scan of the full list for
                // each name.
                System.Collections.Generic.IEnumerable<BrineZo.Domain.PecaParaEncaixe> grupo =
                    pecas.Where(copia => string.Equals(GrupoDaCopia(copia, origens), nome, System.StringComparison.OrdinalIgnoreCase));
                // By numbering, the lowest number comes first, ties go to the larger area, and
                // copies without an origin come last. Otherwise the largest area comes first.
                System.Collections.Generic.List<BrineZo.Domain.PecaParaEncaixe> ordenado = estrategia.OrdemDentroDoGrupo == BridaRix.Domain.Consumo.OrdemDentroDoGrupo.PorNumeracao
                    ? grupo.OrderBy(copia => NumeracaoDaCopia(copia, origens)).ThenByDescending(copia => copia.AreaMilimetrosQuadrados).ToList()
                    : grupo.OrderByDescending(copia => copia.AreaMilimetrosQuadrados).ToList();
                // Names that match no copy produce no block.
                if (ordenado.Count > 0) blocos.Add(new System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<BrineZo.Domain.PecaParaEncaixe>>(nome, ordenado));
            }
            return blocos;
        }

        /// <summary>
        /// A copy without a recorded origin falls into the empty-string group.
        /// </summary>
        private static string GrupoDaCopia(BrineZo.Domain.PecaParaEncaixe copia, System.Collections.Generic.Dictionary<BrineZo.Domain.PecaParaEncaixe, BridaRix.Domain.Consumo.OrigemDaCopia> origens)
        {
            return origens.TryGetValue(copia, out BridaRix.Domain.Consumo.OrigemDaCopia origem)
                ? BridaRix.Domain.Consumo.EstrategiaDeMontagem.GrupoDe(origem.Item) : "";
        }

        /// <summary>
        /// A copy without an origin gets int.MaxValue, which puts it after every numbered copy.
        /// </summary>
        private static int NumeracaoDaCopia(BrineZo.Domain.PecaParaEncaixe copia, System.Collections.Generic.Dictionary<BrineZo.Domain.PecaParaEncaixe, BridaRix.Domain.Consumo.OrigemDaCopia> origens)
        {
            return origens.TryGetValue(copia, out BridaRix.Domain.Consumo.OrigemDaCopia origem) ? origem.Numeracao : int.MaxValue;
        }
    }
}
