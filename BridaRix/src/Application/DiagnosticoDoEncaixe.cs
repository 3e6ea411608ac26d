/*
 * Writes a human-readable diagnostic of one nesting run into a RegistroDeDiagnostico, plus a JSON
 * copy of the request beside it. DescreverPedido records the request, including the per-material
 * settings and the master pieces read from the drawing. DescreverResultado records per-knife and
 * per-material outcomes and calls DescreverNaoEncaixadas for the pieces that did not fit.
 * DescreverPaginas lists the cutting pages. GravarPedidoJson serializes the full request so the
 * run can be replayed. The private helpers Girar and Caixa supply the rotation and bounding-box
 * math behind the "smallest possible width" check.
 */
using System;
using System.Linq;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Projetos;

namespace BridaRix.Application
{
    /// <summary>
    /// Diagnóstico do encaixe em arquivo de texto legível: registra o pedido, cada faca e material
    /// encaixado, cada peça que não coube, o resultado final e o tempo gasto.
    /// </summary>
    public static class DiagnosticoDoEncaixe
    {
        /// <summary>
        /// Invariant culture keeps decimal points as dots in the log and JSON, whatever the
        /// machine's regional settings are.
        /// </summary>
        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// The whole body sits in one try block, so a failure partway through becomes a single
        /// log.Erro entry instead of an exception reaching the nesting flow.
        /// </summary>
        public static void DescreverPedido(RegistroDeDiagnostico log, EncaixeDoMapaService.Pedido pedido,
            System.Collections.Generic.IList<string> nomesPedidos, System.Collections.Generic.IList<string> avisosDaExtracao)
        {
            // Without a log or a request there is nothing to write, and the method returns without
            // touching either.
            if (log == null || pedido == null) return;
            try
            {
                var mapa = pedido.Mapa;

                log.Secao("PEDIDO DE ENCAIXE");
                log.Linha(string.Format("Mapa {0} · talão {1} · {2} pares · modelo no desenho '{3}'",
                    mapa.Mapa, mapa.Talao, mapa.TotalDePares(), pedido.Modelo));
                // A null grade prints an empty list, and sizes with zero pairs are dropped, so
                // "37:12 38:0 39:4" is logged as "37:12 39:4".
                log.Linha("Grade: " + string.Join(" ", (mapa.Grade ?? new System.Collections.Generic.List<ItemDaGrade>())
                    .Where(g => g.Pares > 0).Select(g => string.Format("{0}:{1}", g.Numeracao, g.Pares))));

                var agrupamento = pedido.Agrupamento ?? AgrupamentoDeNumeracao.Individual;
                log.Linha(agrupamento.Agrupado
                    ? string.Format("Numeração agrupada de {0} em {1}, início {2}", agrupamento.Tamanho, agrupamento.Tamanho, agrupamento.Inicio)
                    : "Numeração individual");

                log.Linha(string.Format("Por faca: {0} · por material: {1} · quantidade exata: {2} · tolerância ±{3}% · limite de placa {4} mm",
                    pedido.PorFaca, pedido.PorMaterial, pedido.QuantidadeExata, pedido.ToleranciaPercentual, pedido.LimiteDePlacaMm));
                // A null Codigos means no filter was applied, so every material counts as chosen.
                log.Linha("Materiais escolhidos: " + (pedido.Codigos == null
                    ? "todos" : string.Join(", ", pedido.Codigos)));

                // Quais itens de corte reconheceu, e com que largura e espaçamento o material entrou.
                foreach (var grupo in mapa.ItensDeCorte().GroupBy(i => i.Codigo ?? ""))
                {
                    // The group key maps a null Codigo to "", so the Contains check also tests ""
                    // for such items.
                    var escolhido = pedido.Codigos == null || pedido.Codigos.Contains(grupo.Key);
                    var primeiro = grupo.First();
                    var material = "";
                    // Width, spacing and rotations are resolved only for chosen groups, using the
                    // group's first item; an exception from the material rule goes into the line
                    // text, so one bad rule does not stop the remaining groups.
                    if (escolhido && pedido.MaterialDe != null)
                    {
                        try
                        {
                            var m = pedido.MaterialDe(primeiro);
                            material = string.Format(" · largura {0} mm · espaçamento {1} mm · rotações {2}",
                                m.LarguraMm, m.EspacamentoMm, MaterialDeCorte.RotacoesParaTexto(m.RotacoesGraus));
                        }
                        catch (Exception excRegraMaterial) { material = " · material: erro " + excRegraMaterial.Message; }
                    }
                    // Each material header is followed by one indented line per knife in that
                    // group.
                    log.Linha(string.Concat("Material ", grupo.Key, " ", primeiro.Material, " [", escolhido ? "ENCAIXAR" : "fora", "]", material));
                    foreach (var i in grupo)
                        log.Linha(string.Format("    faca '{0}' · {1}X1 · {2} {3} · peça '{4}'",
                            i.Faca, i.PecasPorPar, i.ConsumoPcp.ToString(Inv), i.Unidade, i.TipoDePeca ?? "(sem vínculo)"));
                }

                // O que veio do desenho: peças mestre e as nomeadas do modelo.
                log.Secao(string.Format("PEÇAS-MESTRE: {0} lidas de {1} pedidas",
                    pedido.Mestres == null ? 0 : pedido.Mestres.Count,
                    nomesPedidos == null ? 0 : nomesPedidos.Count));
                // Requested names drive the loop, so a name that is missing from Mestres, or maps
                // to null, still gets a "NÃO LIDA" line instead of being skipped silently.
                foreach (var nome in nomesPedidos ?? new System.Collections.Generic.List<string>())
                {
                    BrineZo.Domain.PecaParaEncaixe mestre = null;
                    if (pedido.Mestres == null || !pedido.Mestres.TryGetValue(nome, out mestre) || mestre == null)
                    {
                        log.Linha("  '" + nome + "': NÃO LIDA");
                        continue;
                    }
                    log.Linha("  " + DescreverMestre(nome, mestre));
                }
                if (avisosDaExtracao != null)
                    foreach (var aviso in avisosDaExtracao)
                        log.Linha("  aviso da leitura: " + aviso);

                // Todas as peças nomeadas do modelo no desenho, não só as pedidas: quando uma peça não
                // encontra par, precisa-se ver o que mais existe.
                var doDesenho = (pedido.Pecas ?? new System.Collections.Generic.List<PecaDoDesenho>())
                    .Where(p => string.Equals(p.Modelo ?? "", pedido.Modelo ?? "", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // The model name is matched case-insensitively, with null treated as "", so pieces
                // from other models in the same drawing are excluded.
                log.Linha(string.Format("Peças nomeadas do modelo no desenho: {0}", doDesenho.Count));
                // Groups are sorted by piece type, with "?" for a null type, and their sizes are
                // sorted ascending; when several pieces of a type carry errors, only the first
                // error is shown.
                foreach (var grupo in doDesenho.GroupBy(p => p.TipoPeca ?? "?").OrderBy(g => g.Key))
                    log.Linha("    " + grupo.Key + ": números " + string.Join(" ", grupo.Select(p => p.Numeracao).OrderBy(n => n))
                        + (grupo.Any(p => p.Erro != null) ? " · erro: " + grupo.First(p => p.Erro != null).Erro : ""));
            }
            catch (Exception exc) { log.Erro("descrever o pedido", exc); }
        }

        /// <summary>Uma linha por peça-mestre: área, caixa, pontos, furos, nós na curva e regra.</summary>
        public static string DescreverMestre(string nome, BrineZo.Domain.PecaParaEncaixe m)
        {
            // The box width is maxX − minX and its height is maxY − minY; a contour spanning x
            // 10..130 and y 5..45 prints as 120.0 × 40.0 mm, and a null rule prints as "geral".
            var caixa = Caixa(m.Contorno.Pontos);
            return string.Format(Inv,
                "'{0}': área {1:0} mm² · caixa {2:0.0} × {3:0.0} mm · {4} pontos, {5} furo(s) · nós Corel {6} · regra {7}",
                nome, m.Contorno.AreaAbsoluta(), caixa.Item3 - caixa.Item1, caixa.Item4 - caixa.Item2,
                m.Contorno.Pontos.Count, (m.Furos == null ? 0 : m.Furos.Count),
                m.NosNaCurvaDoCorel, m.Regra?.Descrever() ?? "geral");
        }

        /// <summary>O resultado: por faca e por material, encaixadas/total, ML, tempo e o que sobrou.</summary>
        public static void DescreverResultado(RegistroDeDiagnostico log, ResultadoDoEncaixeDoMapa r)
        {
            // Null inputs are ignored, and the try block below turns any failure into a log.Erro
            // entry.
            if (log == null || r == null) return;
            try
            {
                // The elapsed seconds always use one decimal, and ", CANCELADO" is appended when
                // the run was cancelled.
                log.Secao(string.Format("RESULTADO DO ENCAIXE ({0} s{1})", r.Segundos.ToString("0.0", Inv), r.Cancelado ? ", CANCELADO" : ""));
                // A knife without an Item prints empty code and name, and a missing computed ML
                // prints "-" next to the PCP value.
                foreach (var f in r.Facas)
                    log.Linha(string.Format(Inv, "faca {0} '{1}': {2}/{3} encaixadas · ML {4} (PCP {5}) · {6} · {7:0.0}s · {8}",
                        f.Item?.Codigo, f.Item?.Faca, f.Encaixadas, f.Pecas,
                        f.MlCalculado?.ToString("0.0000", Inv) ?? "-", f.Item?.ConsumoPcp.ToString("0.0000", Inv),
                        f.Situacao, f.Segundos, f.Mensagem));
                foreach (var m in r.Materiais)
                {
                    log.Linha(string.Format(Inv, "MATERIAL {0} '{1}': {2}/{3} encaixadas · largura {4} · ML {5} (PCP {6:0.0000}) · {7} · {8:0.0}s · {9}",
                        m.Codigo, m.Material, m.Encaixadas, m.Pecas, m.LarguraMm,
                        m.MlCalculado?.ToString("0.0000", Inv) ?? "-", m.MlPcp, m.Situacao, m.Segundos, m.Mensagem));
                    // A material that was never nested has no Encaixe, so it gets neither engine
                    // warnings nor an unplaced-piece list.
                    if (m.Encaixe != null)
                    {
                        foreach (var aviso in m.Encaixe.Avisos)
                            log.Linha("    aviso do motor: " + aviso);
                        // The four-space indent nests the unplaced pieces under their material
                        // line.
                        DescreverNaoEncaixadas(log, m.Encaixe.Resultado.NaoEncaixadas, m.LarguraMm, m.Origens, "    ");
                    }
                }
                foreach (var aviso in r.Avisos) log.Linha("aviso: " + aviso);
            }
            catch (Exception exc) { log.Erro("descrever o resultado", exc); }
        }

        /// <summary>Lista cada peça que não coube, agrupada pela origem, com a menor largura possível.</summary>
        public static void DescreverNaoEncaixadas(RegistroDeDiagnostico log,
            System.Collections.Generic.IList<BrineZo.Domain.PecaParaEncaixe> naoEncaixadas, double larguraMm,
            System.Collections.Generic.IDictionary<BrineZo.Domain.PecaParaEncaixe, BridaRix.Domain.Consumo.OrigemDaCopia> origens, string recuo)
        {
            // When every piece was placed, or the list is absent, nothing is written, not even the
            // header.
            if (log == null || naoEncaixadas == null || naoEncaixadas.Count == 0) return;
            log.Linha(string.Format("{0}NÃO ENCAIXADAS: {1}", recuo, naoEncaixadas.Count));
            // Copies are grouped by the log name of their master, or by their own name when they
            // have no recorded origin; the " (espelhada)" suffix keeps mirrored copies in a
            // separate group from unmirrored ones.
            foreach (var grupo in naoEncaixadas.GroupBy(p =>
            {
                OrigemDaCopia origem = null;
                if (origens != null) origens.TryGetValue(p, out origem);
                return (origem?.Mestre?.NomeParaLog ?? p.NomeParaLog) + (origem != null && origem.Espelhada ? " (espelhada)" : "");
            }))
            {
                // The geometry and rule reported for the group come from its first piece.
                var p = grupo.First();
                // A menor largura possível da peça (o melhor ângulo inteiro), para dizer se
                // cabe na placa em algum ângulo ou se nem solta cabe.
                var melhorLargura = double.MaxValue;
                var melhorAngulo = 0.0;
                // Each whole degree from 0 to 359 is tried, and the x-extent of the rotated
                // contour is measured; the strict less-than keeps the earliest angle on ties, so a
                // 200 × 50 rectangle reports about 50 mm at 90° rather than at 270°.
                for (var angulo = 0; angulo < 360; angulo++)
                {
                    var caixaG = Caixa(Girar(p.Contorno.Pontos, angulo));
                    var largura = caixaG.Item3 - caixaG.Item1;
                    if (largura < melhorLargura) { melhorLargura = largura; melhorAngulo = angulo; }
                }
                var caixa0 = Caixa(p.Contorno.Pontos);
                // The "NÃO CABE" flag appears only when even the narrowest orientation is wider
                // than the material, which means no rotation lets the piece fit.
                log.Linha(string.Format(Inv,
                    "{0}  {1}× {2}: caixa a 0° {3:0.0} × {4:0.0} mm · menor largura possível {5:0.0} mm (a {6}°) vs material {7:0.0} mm{8} · regra {9}",
                    recuo, grupo.Count(), grupo.Key, caixa0.Item3 - caixa0.Item1, caixa0.Item4 - caixa0.Item2,
                    melhorLargura, melhorAngulo, larguraMm,
                    melhorLargura > larguraMm ? " → NÃO CABE em nenhum ângulo" : "",
                    p.Regra?.Descrever() ?? "geral"));
            }
        }

        /// <summary>
        /// Lists each cutting page with its size, then groups its copies by master name, with " E"
        /// marking mirrored copies, and counts each group; unlike the other writers, this method
        /// has no try block.
        /// </summary>
        public static void DescreverPaginas(RegistroDeDiagnostico log, System.Collections.Generic.IList<PaginaDeCorte> paginas)
        {
            if (log == null || paginas == null) return;
            // The header's copy total is the sum of the copy counts across all pages.
            log.Secao(string.Format("DOCUMENTO DE CORTE: {0} página(s), {1} cópia(s)",
                paginas.Count, paginas.Sum(p => p.Copias.Count)));
            foreach (var p in paginas)
            {
                log.Linha(string.Format(Inv, "página '{0}': {1:0.0} × {2:0.0} mm · {3} cópias",
                    p.Nome, p.LarguraMm, p.ComprimentoMm, p.Copias.Count));
                foreach (var g in p.Copias.GroupBy(c => (c.Mestre?.NomeParaLog ?? "?") + (c.Espelhada ? " E" : "")))
                {
                    // Cada grupo de cópias iguais, com quantas vezes aparece e os nós da curva do Corel.
                    var primeira = g.First();
                    // The Corel node count is taken from the first copy's master and is blank when
                    // that master is null.
                    log.Linha(string.Format("    {0}× {1} (nós Corel {2})",
                        g.Count(), g.Key, primeira.Mestre?.NosNaCurvaDoCorel));
                }
            }
        }

        /// <summary>
        /// JSON completo do pedido: contornos das peças-mestre, regras, agrupamento, critérios e
        /// materiais. Fica ao lado do log de texto e permite reproduzir o encaixe exatamente como
        /// o motor recebeu.
        /// </summary>
        public static void GravarPedidoJson(RegistroDeDiagnostico log, EncaixeDoMapaService.Pedido pedido)
        {
            // A null log yields a null path through the null-conditional, so the method returns
            // without writing anything.
            var arquivo = log?.ArquivoIrmao("_pedido.json");
            if (arquivo == null || pedido == null) return;
            try
            {
                // Materiais (os de fato usados): largura, espaçamento e rotações resolvidos
                // item a item, na ordem do mapa.
                var materiais = new System.Collections.Generic.Dictionary<string, object>();
                // Items are visited in map order, and the first item of each code decides that
                // material; later items with the same code are skipped by the ContainsKey check.
                foreach (var item in pedido.Mapa.ItensDeCorte())
                {
                    var codigo = item.Codigo ?? "";
                    // When MaterialDe is null, no material can be resolved and the "Materiais"
                    // object stays empty.
                    if (materiais.ContainsKey(codigo) || pedido.MaterialDe == null) continue;
                    if (pedido.Codigos != null && !pedido.Codigos.Contains(codigo)) continue;
                    try { materiais[codigo] = pedido.MaterialDe(item); }
                    catch { /* o material que falhar fica de fora */ }
                }

                // Mestres por nome: contorno (mm), furos, nós da curva do Corel e a regra de aceitação.
                var mestres = new System.Collections.Generic.Dictionary<string, object>();
                // Each master is stored under its name with points rounded by Pontos; a null
                // Mestres produces an empty object.
                foreach (var par in pedido.Mestres ?? new System.Collections.Generic.Dictionary<string, BrineZo.Domain.PecaParaEncaixe>())
                {
                    var m = par.Value;
                    mestres[par.Key] = new System.Collections.Generic.Dictionary<string, object>
                    {
                        ["Contorno"] = Pontos(m.Contorno.Pontos),
                        ["Furos"] = (m.Furos ?? new System.Collections.Generic.List<BrineZo.Domain.Geometria.AnelPoligonal>())
                            .Select(f => Pontos(f.Pontos)).ToList(),
                        ["NosNaCurvaDoCorel"] = m.NosNaCurvaDoCorel,
                        ["Regra"] = m.Regra == null ? null : new System.Collections.Generic.Dictionary<string, object>
                        {
                            ["Modo"] = m.Regra.Modo.ToString(),
                            ["PodeInverter"] = m.Regra.PodeInverter,
                            ["ToleranciaGraus"] = m.Regra.ToleranciaGraus,
                            ["PassoGraus"] = m.Regra.PassoGraus,
                            ["AnguloDaSetaGraus"] = m.Regra.AnguloDaSetaGraus
                        }
                    };
                }

                // A missing grouping is written as the individual grouping, matching what
                // DescreverPedido prints.
                var agrupamento = pedido.Agrupamento ?? AgrupamentoDeNumeracao.Individual;
                var objeto = new System.Collections.Generic.Dictionary<string, object>
                {
                    ["Gerado"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv),
                    ["Modelo"] = pedido.Modelo,
                    ["Mapa"] = pedido.Mapa,
                    ["Codigos"] = pedido.Codigos == null ? null : pedido.Codigos.ToList(),
                    ["PorFaca"] = pedido.PorFaca,
                    ["PorMaterial"] = pedido.PorMaterial,
                    ["QuantidadeExata"] = pedido.QuantidadeExata,
                    ["ToleranciaPercentual"] = pedido.ToleranciaPercentual,
                    ["LimiteDePlacaMm"] = pedido.LimiteDePlacaMm,
                    ["Agrupamento"] = new System.Collections.Generic.Dictionary<string, object>
                    { ["Tamanho"] = agrupamento.Tamanho, ["Inicio"] = agrupamento.Inicio },
                    ["Materiais"] = materiais,
                    ["Pecas"] = pedido.Pecas,
                    ["Mestres"] = mestres
                };
                // The default MaxJsonLength is too small for the contours of many large pieces, so
                // it is raised to int.MaxValue.
                var serializador = new System.Web.Script.Serialization.JavaScriptSerializer
                {
                    // Geometria de várias peças grandes: o limite padrão do JSON é pouco.
                    MaxJsonLength = int.MaxValue,
                    RecursionLimit = 64
                };
                // UTF8Encoding(false) writes the file without a byte-order mark.
                System.IO.File.WriteAllText(arquivo, serializador.Serialize(objeto),
                    new System.Text.UTF8Encoding(false));
                // Integer division truncates the size, so a 1,500-byte file is reported as 1 KB.
                log.Linha("Pedido completo gravado em " + System.IO.Path.GetFileName(arquivo)
                    + " (" + new System.IO.FileInfo(arquivo).Length / 1024 + " KB)");
            }
            catch (Exception exc) { log.Erro("gravar o pedido em JSON", exc); }
        }

        // ------------------------------------------------------------
        // Geometria de apoio
        // ------------------------------------------------------------

        private static System.Collections.Generic.List<double[]> Pontos(System.Collections.Generic.IReadOnlyList<BrineZo.Domain.Geometria.Ponto2D> pontos)
        {
            // Coordinates are rounded to three decimals, which is thousandths of a millimetre;
            // 12.34567 becomes 12.346.
            return pontos.Select(p => new[] { Math.Round(p.X, 3), Math.Round(p.Y, 3) }).ToList();
        }

        /// <summary>
        /// Rotates counterclockwise about the origin (0, 0), not about the piece's centre; since
        /// only widths are measured, the position shift does not change the result.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<BrineZo.Domain.Geometria.Ponto2D> Girar(
            System.Collections.Generic.IEnumerable<BrineZo.Domain.Geometria.Ponto2D> pontos, double graus)
        {
            var rad = graus * Math.PI / 180.0;
            var cos = Math.Cos(rad);
            var sen = Math.Sin(rad);
            // The sequence is lazy, so the rotation runs only when Caixa enumerates it.
            return pontos.Select(p => new BrineZo.Domain.Geometria.Ponto2D(
                p.X * cos - p.Y * sen, p.X * sen + p.Y * cos));
        }

        /// <summary>
        /// Returns the bounding box as (minX, minY, maxX, maxY), which is why callers compute width
        /// as Item3 − Item1 and height as Item4 − Item2.
        /// </summary>
        private static Tuple<double, double, double, double> Caixa(System.Collections.Generic.IEnumerable<BrineZo.Domain.Geometria.Ponto2D> pontos)
        {
            // With no points, the extremes stay at their starting values, and a width computed
            // from them overflows to negative infinity.
            var minX = double.MaxValue; var minY = double.MaxValue; var maxX = double.MinValue; var maxY = double.MinValue;
            foreach (var p in pontos)
            {
                if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
            }
            return Tuple.Create(minX, minY, maxX, maxY);
        }
    }
}
