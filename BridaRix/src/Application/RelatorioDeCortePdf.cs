/*
 * Draws the cutting report of a calculated map into a DocumentoPdf and saves it to the given path.
 * Gerar keeps a running vertical position y that grows down the sheet, and each block adds its
 * height to y. Garantir starts a new page with a continuation line when the next block would pass
 * the bottom margin. The order is: the header; then, for each material, its summary, its knives
 * with a thumbnail drawn by DesenharMiniatura, and its layout plates with each piece's outline;
 * and finally the warnings. Knives and plates belong to a material when their code matches after
 * trimming, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BridaRix.Domain.Consumo;

namespace BridaRix.Application
{
    /// <summary>Nome do relatório de corte de um mapa.</summary>
    public static class RelatorioDeCorte
    {
        /// <summary>"Mapa-810-corte.pdf": o nome do arquivo do mapa com o sufixo do relatório.</summary>
        public static string NomeDoArquivo(MapaDeCorte mapa) =>
            Path.GetFileNameWithoutExtension(MapaDeCorte.NomeDoArquivo(mapa?.Mapa)) + "-corte.pdf";
    }

    /// <summary>
    /// O relatório de corte de um mapa encaixado, em PDF: o cabeçalho do mapa e, por material, as
    /// facas (com a miniatura da peça) e as placas do encaixe com o contorno de cada peça.
    /// </summary>
    public static class RelatorioDeCortePdf
    {
        /// <summary>
        /// A fixed pt-BR culture makes numbers and dates read the same on every machine, e.g. 1234
        /// pairs as "1.234" and consumption with a decimal comma.
        /// </summary>
        private static readonly CultureInfo PtBr = new CultureInfo("pt-BR");

        // Folha A4 em pontos.
        private const double Margem = 36;
        /// <summary>
        /// Usable width between the side margins (523.28 points) and the lowest y a block may reach
        /// (805.89).
        /// </summary>
        private const double Largura = 595.28 - 2 * Margem;
        private const double Limite = 841.89 - Margem;
        /// <summary>
        /// Side of the square thumbnail on each knife row, and the tallest a plate drawing may be,
        /// both in points.
        /// </summary>
        private const double LadoDaMiniatura = 34;
        private const double AlturaMaximaDaPlaca = 170;

        public static void Gerar(MapaDeCorte mapa, string modelo, string usuario, DateTime quando, string pastaPedidos,
            string caminho, LayoutDoEncaixe layout, Func<ResultadoGravadoDaFaca, MiniaturaDePeca> miniaturaDe)
        {
            // A null map, or one without a calculated result, stops here before any file is
            // created.
            var resultado = mapa?.Resultado ?? throw new InvalidOperationException("O mapa não tem encaixe calculado.");
            var doc = new DocumentoPdf { Titulo = "Relatório de corte - mapa " + mapa.Mapa, Autor = usuario };
            var pagina = doc.NovaPagina();
            // y is measured from the top of the sheet and only grows within a page.
            double y = Margem;

            // Called before each block with that block's height. If the block fits, nothing
            // changes. Otherwise a new page starts with a small grey continuation line, and y
            // resumes 16 points below the top margin, at 52.
            void Garantir(double altura)
            {
                if (y + altura <= Limite) return;
                pagina = doc.NovaPagina();
                y = Margem;
                pagina.Texto(Margem, y + 8, "Mapa " + mapa.Mapa + " (continuação)", 7, cinza: 0.5);
                y += 16;
            }

            // Cabeçalho
            pagina.Texto(Margem, y + 14, "RELATÓRIO DE CORTE - MAPA " + mapa.Mapa, 15, negrito: true);
            y += 24;
            var cabecalho = new List<string>
            {
                "Talão " + (mapa.Talao ?? "—") + "  ·  Modelo " + (string.IsNullOrWhiteSpace(modelo) ? "—" : modelo)
                    + "  ·  Produto " + (mapa.Produto ?? "—") + "  ·  " + mapa.TotalDePares().ToString("N0", PtBr) + " pares",
                "Encaixe calculado em " + (resultado.CalculadoEm ?? "—") + " por " + (resultado.CalculadoPor ?? "—")
                    + "  ·  relatório gerado em " + quando.ToString("dd/MM/yyyy HH:mm", PtBr) + " por " + usuario,
            };
            if (!string.IsNullOrWhiteSpace(pastaPedidos)) cabecalho.Add("Arquivos de corte em: " + pastaPedidos);
            // Each header line is wrapped to the usable width at 11-point spacing. The header is
            // the first thing on the first page, so it is not checked against the bottom.
            foreach (var linha in cabecalho.SelectMany(l => DocumentoPdf.Quebrar(l, Largura, 8.5)))
            {
                pagina.Texto(Margem, y + 8, linha, 8.5, cinza: 0.2);
                y += 11;
            }
            y += 6;

            // With no material list, only the header and warnings are drawn.
            foreach (var material in resultado.Materiais ?? new List<ResultadoGravadoDoMaterial>())
            {
                bool DoMaterial(string codigo) => string.Equals((codigo ?? "").Trim(), (material.Codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
                // Reserves 60 points so the material title, its rule and the first summary lines
                // start on the same page.
                Garantir(60);
                pagina.Texto(Margem, y + 10, (material.Codigo + "  " + material.Material).Trim(), 10, negrito: true);
                pagina.Linha(Margem, y + 13, Margem + Largura, y + 13, 0.8, 0.2);
                y += 18;
                // Consumption shows four decimals. A missing calculated value shows as a dash
                // beside the PCP figure. Utilization appears only when present (0.873 as "87,3%").
                var resumo = "Largura " + material.LarguraMm.ToString("0", PtBr) + " mm"
                    + (material.Camadas > 1 ? "  ·  enfesto " + material.Camadas + " camadas" : "")
                    + "  ·  consumo " + (material.MlCalculado.HasValue ? material.MlCalculado.Value.ToString("0.0000", PtBr) : "—")
                    + " ML (PCP " + material.MlPcp.ToString("0.0000", PtBr) + ")"
                    + (material.Aproveitamento.HasValue ? "  ·  aproveitamento " + material.Aproveitamento.Value.ToString("0.0%", PtBr) : "")
                    + "  ·  " + material.Encaixadas.ToString("N0", PtBr) + " de " + material.Pecas.ToString("N0", PtBr) + " peça(s) encaixadas";
                foreach (var linha in DocumentoPdf.Quebrar(resumo, Largura, 8))
                {
                    pagina.Texto(Margem, y + 8, linha, 8);
                    y += 10;
                }
                y += 4;

                // As facas do material, cada uma com a miniatura da peça.
                foreach (var faca in (resultado.Facas ?? new List<ResultadoGravadoDaFaca>()).Where(f => DoMaterial(f.Codigo)))
                {
                    // Each knife row takes a fixed 40 points: the 34-point framed square plus 6 of
                    // spacing. Its three text lines sit 11, 22 and 31 points below the row top, to
                    // the right of the square.
                    Garantir(LadoDaMiniatura + 6);
                    pagina.Retangulo(Margem, y, LadoDaMiniatura, LadoDaMiniatura, 1, 0.3, 0.7);
                    // The thumbnail is drawn in the square inset by 2 points on every side.
                    DesenharMiniatura(pagina, Margem + 2, y + 2, LadoDaMiniatura - 4, faca, miniaturaDe);
                    var x = Margem + LadoDaMiniatura + 8;
                    pagina.Texto(x, y + 11, "Faca " + faca.Faca + (string.IsNullOrWhiteSpace(faca.TipoDePeca) ? "" : "  ·  " + faca.TipoDePeca), 8.5, negrito: true);
                    pagina.Texto(x, y + 22, faca.PecasCortadas.ToString("N0", PtBr) + " peça(s) cortadas para " + faca.PecasNecessarias.ToString("N0", PtBr)
                        + (faca.Camadas > 1 ? "  ·  " + faca.Camadas + " camadas" : "")
                        + (faca.PecasComplemento > 0 ? "  ·  complemento " + faca.PecasComplemento.ToString("N0", PtBr) : ""), 7.5, cinza: 0.25);
                    // Quantities per Numeracao are written as right and left counts, e.g. "38:
                    // 12D/12E". This line is not wrapped.
                    var numeros = faca.Detalhe?.PorNumero ?? new List<QuantidadePorNumero>();
                    if (numeros.Count > 0)
                        pagina.Texto(x, y + 31, string.Join("  ", numeros.Select(n => n.Numeracao + ": " + n.Direito + "D/" + n.Esquerdo + "E")), 7, cinza: 0.35);
                    y += LadoDaMiniatura + 6;
                }

                // As placas do encaixe deste material, com o contorno de cada peça.
                foreach (var placa in (layout?.Paginas ?? new List<PaginaDoLayout>()).Where(p => DoMaterial(p.Codigo)))
                {
                    // Width and length are kept at least 1 mm so the scale never divides by zero.
                    // The scale is the smaller of fitting the length into the usable width and
                    // fitting the width into 170 points. A 1380 × 4500 mm plate gives
                    // min(523.28/4500, 170/1380) ≈ 0.116, so it is drawn about 523 × 161 points.
                    double larg = Math.Max(1, placa.LarguraMm), comp = Math.Max(1, placa.ComprimentoMm);
                    double escala = Math.Min(Largura / comp, AlturaMaximaDaPlaca / larg);
                    // Reserves the drawing plus the caption and spacing, so the caption and its
                    // plate stay on the same page.
                    Garantir(larg * escala + 24);
                    pagina.Texto(Margem, y + 8, "Placa " + larg.ToString("0", PtBr) + " × " + comp.ToString("0", PtBr) + " mm"
                        + (placa.Camadas > 1 ? "  ·  " + placa.Camadas + " camadas" : "")
                        + (placa.Complementar ? "  ·  corte complementar" : "")
                        + (placa.Retalho != null ? "  ·  retalho " + placa.Retalho : "")
                        + (placa.Dobra != null ? "  ·  placa " + placa.Dobra : "")
                        + "  ·  " + placa.Copias.Count.ToString("N0", PtBr) + " peça(s)", 7.5, cinza: 0.2);
                    y += 12;
                    pagina.Retangulo(Margem, y, comp * escala, larg * escala, 0.96, 0.5, 0.5);
                    foreach (var copia in placa.Copias)
                    {
                        // Copies with no piece key, or whose key has no outline in
                        // layout.Contornos, are skipped without any mark.
                        if (copia.P == null || layout.Contornos == null || !layout.Contornos.TryGetValue(copia.P, out var contorno) || contorno == null) continue;
                        // A is in degrees. Sine and cosine are computed once per copy and shared
                        // by all its points.
                        double radianos = copia.A * Math.PI / 180d, cos = Math.Cos(radianos), sen = Math.Sin(radianos);
                        var pontos = contorno.Select(p =>
                        {
                            // The mirror is applied before the rotation and only to the first
                            // coordinate. With A = 90 and no mirror, point (10, 0) becomes (0, 10)
                            // before X and Y are added.
                            double l = copia.E ? -p[0] : p[0], c = p[1];
                            // After rotation and shift, the layout's second axis becomes the
                            // horizontal offset on the sheet and its first axis the vertical one,
                            // both measured from the plate frame's top-left corner.
                            double ox = l * cos - c * sen + copia.X, oy = l * sen + c * cos + copia.Y;
                            // Início do material à esquerda: o comprimento corre no eixo X da folha.
                            return new[] { Margem + oy * escala, y + ox * escala };
                        }).ToList();
                        pagina.Poligono(pontos, 0.85, 0.4, 0.2);
                    }
                    // Moves past the drawing plus 10 points. The 12 points for the caption were
                    // added before the frame.
                    y += larg * escala + 10;
                }
                y += 6;
            }

            // Each distinct warning text is printed once, even if the result repeats it, and each
            // is wrapped at size 7 with a bullet.
            if (resultado.Avisos != null && resultado.Avisos.Count > 0)
            {
                Garantir(30);
                pagina.Texto(Margem, y + 9, "AVISOS", 9, negrito: true);
                y += 14;
                foreach (var linha in resultado.Avisos.Distinct().SelectMany(a => DocumentoPdf.Quebrar("• " + a, Largura, 7)))
                {
                    // Checked for every line, so a long list of warnings can continue across
                    // pages.
                    Garantir(9);
                    pagina.Texto(Margem, y + 7, linha, 7, cinza: 0.3);
                    y += 9;
                }
            }

            // Saving is the last step, so nothing is written if an earlier step throws.
            doc.Salvar(caminho);
        }

        /// <summary>A peça da faca no quadrado dado: a miniatura gravada da peça, senão o contorno guardado no encaixe.</summary>
        private static void DesenharMiniatura(PaginaPdf pagina, double x, double y, double lado, ResultadoGravadoDaFaca faca,
            Func<ResultadoGravadoDaFaca, MiniaturaDePeca> miniaturaDe)
        {
            // An exception from the lookup is swallowed and treated as a missing thumbnail, so
            // drawing falls back to the outline kept in the result.
            MiniaturaDePeca mini = null;
            try { mini = miniaturaDe?.Invoke(faca); } catch { }
            // Each stroke pairs a closed flag (true draws a polygon, false an open polyline) with
            // its points.
            var tracos = new List<KeyValuePair<bool, List<double[]>>>();
            if (mini != null)
            {
                foreach (var traco in mini.Elementos.SelectMany(e => e.T))
                {
                    var pontos = new List<double[]>();
                    // P holds x,y pairs one after another. An odd trailing value is ignored, and a
                    // null P gives an empty stroke.
                    for (var i = 0; i + 1 < (traco.P?.Length ?? 0); i += 2) pontos.Add(new[] { traco.P[i], traco.P[i + 1] });
                    tracos.Add(new KeyValuePair<bool, List<double[]>>(traco.F, pontos));
                }
            }
            else if (faca.Detalhe?.Miniatura != null)
            {
                // The saved outline and each of its holes are all drawn as closed polygons.
                tracos.Add(new KeyValuePair<bool, List<double[]>>(true, faca.Detalhe.Miniatura));
                foreach (var furo in faca.Detalhe.MiniaturaFuros ?? new List<List<double[]>>())
                    tracos.Add(new KeyValuePair<bool, List<double[]>>(true, furo));
            }
            var todos = tracos.SelectMany(t => t.Value).ToList();
            // With fewer than two points in all, or no source at all, the square keeps only its
            // frame.
            if (todos.Count < 2) return;
            double minX = todos.Min(p => p[0]), maxX = todos.Max(p => p[0]), minY = todos.Min(p => p[1]), maxY = todos.Max(p => p[1]);
            // One scale for both axes keeps proportions. A 200 × 100 piece in the 30-point square
            // gets 0.15 and is drawn 30 × 15 from the square's top-left corner. The 1e-6 floor
            // keeps a single repeated point from causing a division by zero.
            double escala = lado / Math.Max(1e-6, Math.Max(maxX - minX, maxY - minY));
            // O Y do desenho sobe e o da folha desce: a peça é virada para ficar de pé.
            List<double[]> NaFolha(List<double[]> pontos) =>
                pontos.Select(p => new[] { x + (p[0] - minX) * escala, y + (maxY - p[1]) * escala }).ToList();
            foreach (var traco in tracos)
            {
                var pontos = NaFolha(traco.Value);
                // Open strokes are drawn segment by segment, so a stroke with a single point draws
                // nothing.
                if (traco.Key) pagina.Poligono(pontos, null, 0.4);
                else for (var i = 1; i < pontos.Count; i++) pagina.Linha(pontos[i - 1][0], pontos[i - 1][1], pontos[i][0], pontos[i][1], 0.4);
            }
        }
    }
}
