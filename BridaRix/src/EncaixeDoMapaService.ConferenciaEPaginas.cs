/*
 * Post-processes a cut-map nesting result. It cross-checks the piece list against the drawing and
 * adds warnings, then puts a one-line summary at the top of those warnings. It also builds the
 * page layout read by the positioning plugin and the cutting pages, and nests copies into remnant
 * sheets. MontarLayout and MontarPaginas walk each material in the same order: remnants, fold
 * plates, main strip, then complement. Each hands every nesting to a private helper that skips
 * null or empty ones, so a page appears only where pieces were placed. EncaixarEmRetalhos fills
 * remnants in list order, appends each used one to the caller's list and returns the copies that
 * fit nowhere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using BrineZo.Application;
using BrineZo.Domain;
using BrineZo.Domain.Geometria;
using BridaRix.Domain.Consumo;

namespace BridaRix
{
    public partial class EncaixeDoMapaService
    {
        // ------------------------------------------------ conferência da lista contra o desenho --------------------------------------------

        private static void ConferirLista(Pedido pedido, List<ItemDoMapa> itens, List<string> avisos)
        {
            // a mesma peça em duas facas diferentes entra no encaixe uma vez por faca.
            foreach (var g in itens.Where(i => !string.IsNullOrWhiteSpace(i.TipoDePeca))
                                   .GroupBy(i => i.TipoDePeca.Trim(), StringComparer.OrdinalIgnoreCase)
                                   .Where(g => g.Count() > 1))
                avisos.Add($"Conferência: a peça \"{g.Key}\" está em {g.Count()} facas ({string.Join("; ", g.Select(i => i.Faca))}) - " +
                           "entra no encaixe uma vez por faca. Confira se a lista da modelagem tem mesmo essas facas com a mesma peça.");

            // as peças do desenho que não estão em nenhuma faca da lista
            var naLista = new HashSet<string>(itens.Where(i => !string.IsNullOrWhiteSpace(i.TipoDePeca)).Select(i => i.TipoDePeca.Trim()), StringComparer.OrdinalIgnoreCase);
            // Only drawing pieces whose Modelo matches the order's Modelo (case-insensitive, null
            // treated as empty) are checked, so pieces of other models in the same drawing never
            // raise this warning.
            var doDesenho = (pedido.Pecas ?? new List<PecaDoDesenho>())
                .Where(p => string.Equals(p.Modelo ?? "", pedido.Modelo ?? "", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(p.TipoPeca)
                            && !naLista.Contains(p.TipoPeca.Trim()))
                .Select(p => p.TipoPeca.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t).ToList();
            if (doDesenho.Count > 0)
                avisos.Add("Conferência: peça(s) do desenho que não estão em nenhuma faca da lista: " + string.Join(", ", doDesenho) +
                           " - faltou na lista da modelagem, ou a faca não foi vinculada.");
            // Knives with a blank TipoDePeca are left out of both checks above, so they are
            // counted and listed here on their own.
            int semVinculo = itens.Count(i => string.IsNullOrWhiteSpace(i.TipoDePeca));
            if (semVinculo > 0)
                avisos.Add($"Conferência: {semVinculo} faca(s) da lista sem peça do desenho vinculada ({string.Join("; ", itens.Where(i => string.IsNullOrWhiteSpace(i.TipoDePeca)).Select(i => i.Faca))}).");
        }

        // um resumo para aparecer no topo do resultado: o que a lista diz x o que o desenho trouxe.
        private static void ResumirConferencia(ResultadoDoEncaixeDoMapa saida)
        {
            // Totals run over knives and materials. For example, 3 knives with 2 within tolerance,
            // 10 pieces expected and 10 found gives "2 de 3 faca(s) completas" and the "veja as
            // facas" ending. "tudo confere" needs both every knife complete and expected equal to
            // found.
            int facas = saida.Facas.Count;
            int completas = saida.Facas.Count(f => f.Situacao == SituacaoDoEncaixe.DentroDaTolerancia);
            int esperadas = saida.Facas.Sum(f => f.PecasNecessarias);
            int achadas = saida.Facas.Sum(f => f.Pecas + f.PecasComplemento);
            int noEncaixe = saida.Materiais.Sum(m => m.Encaixadas + m.EncaixadasComplemento);
            // The "no encaixe" count is shown only when at least one material has a main nesting;
            // otherwise it would always read zero.
            string resumo = $"CONFERÊNCIA DO MODELO: {facas} faca(s) na lista, {esperadas} peças esperadas, {achadas} achadas no desenho"
                + (saida.Materiais.Any(m => m.Encaixe != null) ? $", {noEncaixe} no encaixe" : "")
                + $" · {completas} de {facas} faca(s) completas"
                + (completas == facas && esperadas == achadas ? " - tudo confere." : " - veja as facas marcadas e os avisos abaixo.");
            // Inserted at index 0 so the summary comes before every warning already in the list.
            saida.Avisos.Insert(0, resumo);
        }

        // ------------------------------------------ layout para posicionamento automático no desenho (plugin do Corel) ---------------

        /// <summary>
        /// Monta o layout que o plugin de posicionamento lê: uma página por folha do encaixe (retalhos, placas em dobra,
        /// faixa principal e complemento), com o material, o código e as cópias posicionadas.
        /// </summary>
        public static LayoutDoEncaixe MontarLayout(ResultadoDoEncaixeDoMapa resultado, MapaDeCorte mapa, string modelo, DateTime quando)
        {
            // Invariant culture keeps the timestamp text the same on any machine locale.
            var layout = new LayoutDoEncaixe
            {
                Mapa = mapa?.Mapa, Talao = mapa?.Talao, ModeloNoDesenho = modelo,
                CalculadoEm = quando.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
            };
            foreach (var material in resultado.Materiais)
            {
                // Remnant pages carry their own layer count and the remnant itself, so they get
                // remnant width and physical remnant fields.
                foreach (var retalho in material.Retalhos ?? new List<EncaixeEmRetalho>())
                    AdicionarPaginaDoLayout(layout, material, retalho.Encaixe, retalho.Camadas, false, retalho, null);

                // as placas em dobra e a faixa principal (quando tem peça) formam a sequência "n/total".
                int placas = (material.PlacasEmDobra?.Count ?? 0) + ((material.Encaixe?.Resultado.Posicionadas.Count ?? 0) > 0 ? 1 : 0);
                foreach (var dobra in material.PlacasEmDobra ?? new List<EncaixeEmRetalho>())
                    AdicionarPaginaDoLayout(layout, material, dobra.Encaixe, Math.Max(1, material.Camadas), false, null, $"{dobra.Numero}/{placas}");
                // The main strip gets a sequence label only when fold plates exist; alone it needs
                // none. Layers are at least 1 even if the material reports 0.
                AdicionarPaginaDoLayout(layout, material, material.Encaixe, Math.Max(1, material.Camadas), false, null,
                    (material.PlacasEmDobra?.Count ?? 0) > 0 ? $"{placas}/{placas}" : null);
                // The complement is always one layer and flagged complementar.
                AdicionarPaginaDoLayout(layout, material, material.Complemento, 1, true, null, null);
            }
            return layout;
        }

        private static void AdicionarPaginaDoLayout(LayoutDoEncaixe layout, ResultadoDoMaterial material, ResultadoEncaixeEmFaixa encaixe, int camadas,
            bool complementar, EncaixeEmRetalho retalho = null, string dobra = null)
        {
            // Null or empty nestings add no page, which is why callers can pass every nesting
            // without checking.
            if (encaixe == null || encaixe.Resultado.Posicionadas.Count == 0) return;

            // Physical remnant fields are filled only when the remnant has a Parte; other remnants
            // keep zeros and null there.
            bool temParte = retalho?.Parte != null;
            // Remnant pages take their width from the nesting, other pages from the material.
            // Length is at least 1 mm so a zero used length never yields an empty page.
            var pagina = new PaginaDoLayout
            {
                Dobra = dobra, Codigo = material.Codigo, Material = material.Material,
                LarguraMm = retalho != null ? encaixe.LarguraMm : material.LarguraMm,
                ComprimentoMm = Math.Max(1d, encaixe.ComprimentoUsadoMm),
                Camadas = camadas,
                Complementar = complementar,
                Retalho = retalho?.Rotulo,
                MedidasDoRetalho = retalho?.Original.Medidas,
                RetalhoLarguraMm = temParte ? retalho.Original.LarguraMm : 0d,
                RetalhoComprimentoMm = temParte ? retalho.Original.ComprimentoMm : 0d,
                RetalhoFisico = temParte ? retalho.Parte.Retalho.ToString(CultureInfo.InvariantCulture) : null,
                ParteDoRetalho = temParte && retalho.Parte.Partes > 1 ? $"{retalho.Parte.Parte}/{retalho.Parte.Partes}" : null,
                RetalhoSobraMm = retalho?.Parte?.SobraMm ?? 0d
            };

            foreach (var posicao in encaixe.Resultado.Posicionadas)
            {
                // A placed piece with no recorded origin or no master is dropped from the page.
                if (!material.Origens.TryGetValue(posicao.Peca, out var origem) || origem.Mestre == null) continue;
                string nome = origem.Mestre.NomeParaLog;
                // Reference box and contour are stored once per name in dictionaries shared by all
                // pages, so repeats on later pages reuse them. A null name still adds a copy, with
                // P null.
                if (nome != null && !layout.Referencias.ContainsKey(nome))
                {
                    var pontos = origem.Mestre.Contorno.Pontos;
                    // caixa do contorno do mestre: x mínimo, y mínimo, x máximo, y máximo.
                    layout.Referencias[nome] = new[]
                    {
                        Math.Round(pontos.Min(p => p.X), 3), Math.Round(pontos.Min(p => p.Y), 3),
                        Math.Round(pontos.Max(p => p.X), 3), Math.Round(pontos.Max(p => p.Y), 3)
                    };
                    // contorno reduzido a no máximo 48 pontos.
                    int passo = Math.Max(1, (int)Math.Ceiling(pontos.Count / 48d));
                    // Keeps every passo-th point. For 100 points, passo is ceil(100/48) = 3,
                    // keeping indices 0, 3, …, 99, which is 34 points. Lists of 48 or fewer keep
                    // all points.
                    layout.Contornos[nome] = pontos.Where((p, i) => i % passo == 0)
                        .Select(p => new[] { Math.Round(p.X, 1), Math.Round(p.Y, 1) }).ToList();
                }
                // Copies refer to the master by name and carry mirror flag, angle and offsets,
                // rounded to keep the layout compact.
                pagina.Copias.Add(new CopiaDoLayout
                {
                    P = nome, E = origem.Espelhada, A = Math.Round(posicao.AnguloGraus, 6),
                    X = Math.Round(posicao.DeltaX, 4), Y = Math.Round(posicao.DeltaY, 4)
                });
            }
            layout.Paginas.Add(pagina);
        }

        // ------------------------------------------------------ páginas de corte ------------------------------------------------------

        public static List<PaginaDeCorte> MontarPaginas(ResultadoDoEncaixeDoMapa resultado, string numeroDoMapa)
        {
            var paginas = new List<PaginaDeCorte>();
            foreach (var material in resultado.Materiais)
            {
                // Every page title of this material starts with code, material and map number.
                string nome = (material.Codigo + " " + material.Material).Trim() + " - mapa " + numeroDoMapa;
                // Remnant titles add the sheet size, the part text when the remnant is split into
                // more than one part, and the layer count when above 1. Width is passed explicitly
                // from the remnant nesting.
                foreach (var retalho in material.Retalhos ?? new List<EncaixeEmRetalho>())
                    AdicionarPaginaDeCorte(paginas, material, retalho.Encaixe,
                        nome + " - retalho " + retalho.Rotulo + " (" + retalho.Placa.Medidas
                        + (retalho.Parte != null && retalho.Parte.Partes > 1 ? ", " + retalho.Parte.TextoDaParte + " do retalho de " + retalho.Original.Medidas : "")
                        + (retalho.Camadas > 1 ? $", enfesto {retalho.Camadas} camadas" : "") + ")",
                        retalho.Encaixe.LarguraMm);

                // Same plate count as in MontarLayout, here written as "placa n de total".
                int placas = (material.PlacasEmDobra?.Count ?? 0) + ((material.Encaixe?.Resultado.Posicionadas.Count ?? 0) > 0 ? 1 : 0);
                foreach (var dobra in material.PlacasEmDobra ?? new List<EncaixeEmRetalho>())
                    AdicionarPaginaDeCorte(paginas, material, dobra.Encaixe, nome + $" - enfesto em dobra {material.Camadas} camadas - placa {dobra.Numero} de {placas}");
                // The main strip title names the spread and whether it is folded only when there
                // are several layers, and adds the plate position only when fold plates exist.
                AdicionarPaginaDeCorte(paginas, material, material.Encaixe, nome
                    + (material.Camadas > 1 ? $" - enfesto {(material.EnfestoEmDobra ? "em dobra " : "")}{material.Camadas} camadas" : "")
                    + ((material.PlacasEmDobra?.Count ?? 0) > 0 ? $" - placa {placas} de {placas}" : ""));
                AdicionarPaginaDeCorte(paginas, material, material.Complemento, nome + " - corte complementar (1 camada)");
            }
            return paginas;
        }

        /// <summary>
        /// With no width given, the material width is used.
        /// </summary>
        private static void AdicionarPaginaDeCorte(List<PaginaDeCorte> paginas, ResultadoDoMaterial material, ResultadoEncaixeEmFaixa encaixe, string nome, double? larguraMm = null)
        {
            if (encaixe == null || encaixe.Resultado.Posicionadas.Count == 0) return;

            var pagina = new PaginaDeCorte
            {
                Nome = nome,
                LarguraMm = larguraMm ?? material.LarguraMm,
                ComprimentoMm = Math.Max(1d, encaixe.ComprimentoUsadoMm)
            };
            foreach (var posicao in encaixe.Resultado.Posicionadas)
            {
                // Unlike the plugin layout, a copy is added whenever an origin is found, without
                // checking its master.
                if (material.Origens.TryGetValue(posicao.Peca, out var origem))
                    pagina.Copias.Add(new CopiaPosicionada
                    {
                        Mestre = origem.Mestre, Espelhada = origem.Espelhada, AnguloGraus = posicao.AnguloGraus,
                        DeltaXMm = posicao.DeltaX, DeltaYMm = posicao.DeltaY
                    });
            }
            paginas.Add(pagina);
        }

        // ---------------------------------------------------------- retalhos ----------------------------------------------------------

        /// <summary>
        /// Encaixa as cópias nos retalhos, um de cada vez, e devolve as que não couberam em nenhum.
        /// Cada retalho perde a ancoragem nas duas pontas.
        /// </summary>
        private static List<PecaParaEncaixe> EncaixarEmRetalhos(Pedido pedido, List<PecaParaEncaixe> pecas, List<PlacaDeRetalho> placas,
            ConfiguracaoDeNesting config, ServicoDeNfp servicoNfp, string rotuloMaterial, string codigo, double ancoragemMm,
            IProgress<string> progresso, CancellationToken cancelamento, List<EncaixeEmRetalho> usados, out bool cancelado,
            string nomeDaPlaca = "retalho")
        {
            cancelado = false;
            // Works on a copy, so the caller's list is never changed.
            var restantes = pecas.ToList();
            var otimizador = new OtimizadorDeNestingFfd(servicoNfp);
            pedido.Registro?.Linha(string.Format("retalhos do material {0}: {1} · {2} cópia(s) · ancoragem {3:0.#} mm por ponta",
                codigo, PlacaDeRetalho.Descrever(placas, true), pecas.Count, ancoragemMm));

            // Stops when the remnants run out or every copy has been placed.
            for (int indice = 0; indice < placas.Count && restantes.Count > 0; indice++)
            {
                if (cancelamento.IsCancellationRequested)
                {
                    cancelado = true;
                    break;
                }
                var placa = placas[indice];
                // The anchor is removed at both ends. A 1000 mm remnant with 30 mm anchor leaves
                // 940 mm; a result of 1 mm or less skips the remnant.
                double comprimentoUtil = placa.ComprimentoMm - 2d * ancoragemMm;
                if (comprimentoUtil <= 1d)
                {
                    pedido.Registro?.Linha("    retalho " + placa.Medidas + ": sem comprimento útil depois da ancoragem - não usado");
                    continue;
                }

                string rotulo = $"{rotuloMaterial} · {nomeDaPlaca} {indice + 1}/{placas.Count} ({placa.Medidas})";
                string rotuloCurto = $"{codigo} · {nomeDaPlaca} {indice + 1}";
                // A progress adapter is built only when text progress or a preview is listening.
                // Text is reported only for the default nesting stage.
                IProgress<ProgressoNesting> progressoDoNesting = progresso == null && pedido.Previa == null ? null
                    : new ProgressoSincrono<ProgressoNesting>(p =>
                    {
                        if (progresso != null && p.Etapa == default(EtapaDoNesting))
                            progresso.Report($"{rotulo}: peça {p.PecaAtual} de {p.Total}");
                        pedido.Previa?.Report(p.ComRotulo(rotulo, rotuloCurto));
                    });

                var cronometro = Stopwatch.StartNew();
                // Nests into the shortened rectangle, so results are relative to the start of the
                // usable length.
                var resultado = otimizador.Encaixar(restantes, new RetanguloChapa(placa.LarguraMm, comprimentoUtil), config, progressoDoNesting, cancelamento);
                pedido.Registro?.Linha($"    retalho {indice + 1} ({placa.Medidas}): {resultado.Posicionadas.Count} de {restantes.Count} cópia(s), "
                    + $"{cronometro.Elapsed.TotalSeconds:0.0}s" + (resultado.Cancelado ? " - cancelado" : ""));

                if (resultado.Posicionadas.Count > 0)
                {
                    // as cópias voltam para o retalho inteiro, deslocadas pela ancoragem.
                    var noRetalho = new ResultadoNesting { Cancelado = resultado.Cancelado };
                    double areaDasPecas = 0d;
                    foreach (var posicao in resultado.Posicionadas)
                    {
                        // Adding the anchor to DeltaY moves positions back onto the whole remnant.
                        // A copy at DeltaY 0 ends at 30 mm with a 30 mm anchor.
                        noRetalho.Posicionadas.Add(new PosicionamentoDePeca(posicao.Peca, posicao.AnguloGraus, posicao.DeltaX, posicao.DeltaY + ancoragemMm));
                        areaDasPecas += posicao.Peca.Contorno.AreaAbsoluta();
                    }
                    // The page reports the full remnant as strip and used length. Yield is piece
                    // area over remnant area, or 0 when that area is not positive.
                    var encaixe = new ResultadoEncaixeEmFaixa
                    {
                        Resultado = noRetalho,
                        Faixa = new RetanguloChapa(placa.LarguraMm, placa.ComprimentoMm),
                        LarguraMm = placa.LarguraMm,
                        ComprimentoUsadoMm = placa.ComprimentoMm,
                        AreaDasPecasMm2 = areaDasPecas,
                        Aproveitamento = placa.AreaMm2 > 0d ? areaDasPecas / placa.AreaMm2 : 0d
                    };
                    // Numero follows the entries already in usados, so numbering continues across
                    // calls that share the list.
                    usados.Add(new EncaixeEmRetalho { Placa = placa, Numero = usados.Count + 1, Encaixe = encaixe });

                    // Placed copies are removed by set membership; the rest go on to the next
                    // remnant.
                    var colocadas = new HashSet<PecaParaEncaixe>(resultado.Posicionadas.Select(pos => pos.Peca));
                    restantes = restantes.Where(p => !colocadas.Contains(p)).ToList();
                }
                // A cancelled nesting still keeps its partial placements, recorded above, before
                // the loop stops.
                if (resultado.Cancelado || cancelamento.IsCancellationRequested)
                {
                    cancelado = true;
                    break;
                }
            }
            // Copies left here fit in no remnant, or were not tried because of cancellation.
            return restantes;
        }
    }
}
