/*
 * Draws a single-column quote PDF from a client and a quote summary with PDFsharp and saves it to
 * the given path. GerarPdfOrcamento checks the licence, the path and the summary. It then moves
 * one vertical cursor y down the page: header, optional client block, two lines per item, totals
 * and the final price. Each drawing helper takes y and returns the y below what it drew. The item
 * helper may add pages, and the caller then switches its graphics to the last page before going
 * on. Errors while drawing or saving are shown in a detailed dialog and return false.
 */
using QuanoLia;
using SoltaLor.Helpers;
using SoltaLor.Models;
using SoltaLor.Services.Interfaces;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Snippets.Font;
using System;
using System.Linq;

namespace SoltaLor.Services
{
    /// <summary>
    /// Gera um PDF com tudo que aparece no resumo/orçamento final do plugin:
    /// cliente, lista de materiais/processos do desenho, totais e valor total.
    /// </summary>
    public class PdfOrcamentoService : IPdfOrcamentoService
    {
        private readonly INotificador _notificador;
        /// <summary>
        /// Margin in points on every side; it also sets the width used for text and separator
        /// lines.
        /// </summary>
        private const double Margem = 40;

        /// <summary>
        /// PDFsharp 6 finds no system font by itself: Arial comes from the Windows fonts folder, and
        /// where there is none (no Windows, or no Arial) the package's own failsafe font is used.
        /// Set once, before any font is made.
        /// </summary>
        static PdfOrcamentoService()
        {
            GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            GlobalFontSettings.FallbackFontResolver = new FailsafeFontResolver();
        }

        public PdfOrcamentoService(INotificador notificador)
        {
            _notificador = notificador ?? throw new ArgumentNullException(nameof(notificador));
        }

        public bool GerarPdfOrcamento(string caminhoCompleto, ClienteModel cliente, ResumoOrcamentoModel resumo)
        {
            // When this check returns false, the method stops with no message of its own and
            // writes nothing.
            if (!GerenciadorDeLicenca.Conferir("Orcamento")) { return false; }
            if (string.IsNullOrWhiteSpace(caminhoCompleto))
            {
                _notificador.Aviso("Caminho de destino inválido.");
                return false;
            }

            if (resumo == null)
            {
                _notificador.Aviso("Não há dados de orçamento pra gerar o PDF.");
                return false;
            }

            try
            {
                XFont fonteTitulo = new XFont("Arial", 20, XFontStyleEx.Bold);
                XFont fonteSecao = new XFont("Arial", 13, XFontStyleEx.Bold);
                XFont fonteNormal = new XFont("Arial", 11, XFontStyleEx.Regular);
                XFont fonteNormalBold = new XFont("Arial", 11, XFontStyleEx.Bold);
                XFont fonteItemDetalhe = new XFont("Arial", 9, XFontStyleEx.Regular);
                XFont fonteTotal = new XFont("Arial", 16, XFontStyleEx.Bold);

                // Drawing starts on this page. New pages are added when the items or the closing
                // blocks would pass the bottom margin.
                PdfDocument documento = new PdfDocument();
                documento.Info.Title = "Orçamento";

                PdfPage pagina = documento.AddPage();
                XGraphics gfx = XGraphics.FromPdfPage(pagina);
                // The usable width is the page width less both margins; the final price is
                // right-aligned at its end.
                double larguraUtil = pagina.Width - (Margem * 2);

                double y = Margem;

                // The title is laid out from the top of a 30-point box, while the lines after it
                // use y as their baseline. The fixed steps added after each line leave the gaps
                // between rows.
                gfx.DrawString("Orçamento", fonteTitulo, XBrushes.Black, new XRect(Margem, y, larguraUtil, 30), XStringFormats.TopLeft);
                y += 32;
                gfx.DrawString($"Emitido em {DateTime.Now:dd/MM/yyyy HH:mm}", fonteNormal, XBrushes.Gray, new XPoint(Margem, y));
                y += 16;
                gfx.DrawString($"Arquivo CorelDRAW: {resumo.NomeDoArquivoCorel}", fonteNormal, XBrushes.Gray, new XPoint(Margem, y));
                y += 25;

                DesenharLinha(gfx, pagina, y);
                y += 20;

                if (cliente != null)
                {
                    y = DesenharSecaoCliente(gfx, fonteSecao, fonteNormal, cliente, y);
                    DesenharLinha(gfx, pagina, y);
                    y += 20;
                }

                // The item list may add pages. Comparing the page count shows whether gfx still
                // draws on an earlier page; if so, it is closed and a new one is opened on the
                // last page, where the item helper left y.
                int paginasAntes = documento.PageCount;
                y = DesenharMateriaisEProcessos(gfx, fonteSecao, fonteNormalBold, fonteItemDetalhe, resumo, y);
                if (documento.PageCount != paginasAntes)
                {
                    gfx.Dispose();
                    pagina = documento.Pages[documento.PageCount - 1];
                    gfx = XGraphics.FromPdfPage(pagina);
                }
                // 110 points are kept for the separator, the Totais block and the price row below.
                // If less room is left, these closing blocks move to a fresh page and y restarts
                // at the top margin.
                if (y + 110 > gfx.PageSize.Height - Margem)
                {
                    gfx.Dispose();
                    pagina = documento.AddPage();
                    gfx = XGraphics.FromPdfPage(pagina);
                    y = Margem;
                }
                DesenharLinha(gfx, pagina, y);
                y += 20;

                y = DesenharTotaisDeQuantidade(gfx, fonteSecao, fonteNormal, resumo, y);
                y += 10;

                DesenharValorTotal(gfx, larguraUtil, fonteTotal, resumo, y);

                // Nothing is written to disk before this call, so a failure while drawing leaves
                // no file behind.
                documento.Save(caminhoCompleto);
                _notificador.Mensagem($"PDF do orçamento gerado com sucesso:\n{caminhoCompleto}", "Sucesso");
                return true;
            }
            catch (Exception ex)
            {
                // Unlike the checks above, failures here go to a detailed error dialog with the
                // full exception text instead of the notifier.
                DialogManager.ShowDetailedError("Erro ao gerar PDF do orçamento", ex.ToString());
                return false;
            }
        }

        private void DesenharLinha(XGraphics gfx, PdfPage pagina, double y)
        {
            gfx.DrawLine(XPens.LightGray, Margem, y, pagina.Width - Margem, y);
        }

        private double DesenharSecaoCliente(XGraphics gfx, XFont fonteSecao, XFont fonteNormal, ClienteModel cliente, double y)
        {
            gfx.DrawString("Cliente", fonteSecao, XBrushes.Black, new XPoint(Margem, y));
            y += 22;

            y = DesenharLinhaDeCampo(gfx, fonteNormal, "Nome", cliente.Nome, y);
            y = DesenharLinhaDeCampo(gfx, fonteNormal, "CNPJ", cliente.CNPJ, y);
            y = DesenharLinhaDeCampo(gfx, fonteNormal, "Telefone", cliente.Telefone, y);
            y = DesenharLinhaDeCampo(gfx, fonteNormal, "Email", cliente.Email, y);
            y = DesenharLinhaDeCampo(gfx, fonteNormal, "Endereço", cliente.Endereco, y);

            // Joining city and state and then trimming spaces and dashes drops a missing part. A
            // city A with no state gives "A - " and then "A". When both are missing the result is
            // empty, which is passed on as null so the row is skipped.
            string cidadeUf = string.Join(" - ", new[] { cliente.Cidade, cliente.Estado });
            cidadeUf = cidadeUf.Trim(' ', '-');
            y = DesenharLinhaDeCampo(gfx, fonteNormal, "Cidade/UF", string.IsNullOrWhiteSpace(cidadeUf) ? null : cidadeUf, y);
            y = DesenharLinhaDeCampo(gfx, fonteNormal, "CEP", cliente.CEP, y);

            y += 12;
            return y;
        }

        private double DesenharLinhaDeCampo(XGraphics gfx, XFont fonteNormal, string rotulo, string valor, double y)
        {
            // Empty fields draw nothing and leave y unchanged, so the client block closes up with
            // no blank rows.
            if (string.IsNullOrWhiteSpace(valor)) return y;
            gfx.DrawString($"{rotulo}: {valor}", fonteNormal, XBrushes.Black, new XPoint(Margem, y));
            return y + 18;
        }

        private double DesenharMateriaisEProcessos(XGraphics gfx, XFont fonteSecao, XFont fonteItemNome, XFont fonteItemDetalhe, ResumoOrcamentoModel resumo, double y)
        {
            gfx.DrawString("Materiais e Processos Utilizados", fonteSecao, XBrushes.Black, new XPoint(Margem, y));
            y += 22;

            // Null or empty items give one grey placeholder line and skip the page checks.
            if (resumo.Itens == null || resumo.Itens.Count == 0)
            {
                gfx.DrawString("(nenhum item no orçamento)", fonteItemDetalhe, XBrushes.Gray, new XPoint(Margem, y));
                return y + 20;
            }

            // Marks whether gfx now belongs to this method. The caller's graphics for the first
            // page is never disposed here; only the graphics opened for added pages are.
            bool graficoProprio = false;
            foreach (ItemDetalheOrcamentoModel item in resumo.Itens)
            {
                // Each item takes 15 plus 18, that is 33 points. A new page is started before any
                // item that would cross the bottom margin, and y restarts at the top margin there.
                if (y + 33 > gfx.PageSize.Height - Margem)
                {
                    // The page is added through the document that owns the current page, and that
                    // raised page count is how the caller notices the new page.
                    PdfPage novaPagina = gfx.PdfPage.Owner.AddPage();
                    if (graficoProprio) gfx.Dispose();
                    gfx = XGraphics.FromPdfPage(novaPagina);
                    graficoProprio = true;
                    y = Margem;
                }

                string nomeProduto = string.IsNullOrWhiteSpace(item.NomeMateriaPrima) ? "Matéria-prima não identificada" : item.NomeMateriaPrima;
                // A missing finish or type leaves a stray comma that the trim removes: no finish
                // and type B gives ", B" and then "B".
                string caracteristicas = string.Join(", ", new[] { item.Acabamento, item.Tipo }).Trim(' ', ',');

                string linhaPrincipal = string.IsNullOrWhiteSpace(caracteristicas)
                    ? nomeProduto
                    : $"{nomeProduto} — {caracteristicas}";

                if (!string.IsNullOrWhiteSpace(item.Processo))
                {
                    linhaPrincipal += $"  (Processo: {item.Processo})";
                }

                gfx.DrawString($"•  {linhaPrincipal}", fonteItemNome, XBrushes.Black, new XPoint(Margem, y));
                y += 15;

                // The details are indented 14 points under the bullet line and printed with two
                // decimals; time goes through FormatarTempo.
                string linhaQuantidades = $"Área: {item.Area:F2} mm²    Peso: {item.Peso:F2} gr    Percurso: {item.Percurso:F2} mm    Tempo: {FormatarTempo(item.Tempo)}";
                gfx.DrawString(linhaQuantidades, fonteItemDetalhe, XBrushes.Gray, new XPoint(Margem + 14, y));
                y += 18;
            }

            // The graphics opened for the last added page is closed here, so the caller must open
            // its own graphics on that page before drawing more.
            if (graficoProprio) gfx.Dispose();
            return y;
        }

        private double DesenharTotaisDeQuantidade(XGraphics gfx, XFont fonteSecao, XFont fonteNormal, ResumoOrcamentoModel resumo, double y)
        {
            gfx.DrawString("Totais", fonteSecao, XBrushes.Black, new XPoint(Margem, y));
            y += 22;

            gfx.DrawString($"Peso total: {resumo.PesoTotal:F2} gr", fonteNormal, XBrushes.Black, new XPoint(Margem, y));
            y += 18;
            gfx.DrawString($"Tempo total: {FormatarTempo(resumo.TempoTotal)}", fonteNormal, XBrushes.Black, new XPoint(Margem, y));
            y += 18;

            return y;
        }

        private static string FormatarTempo(double segundos)
        {
            TimeSpan tempo = TimeSpan.FromSeconds(segundos);
            // Hours come from TotalHours, so they do not wrap at a day: 3725 seconds gives
            // 01:02:05 and 90000 seconds gives 25:00:00.
            return $"{(int)tempo.TotalHours:D2}:{tempo.Minutes:D2}:{tempo.Seconds:D2}";
        }

        private void DesenharValorTotal(XGraphics gfx, double larguraUtil, XFont fonteTotal, ResumoOrcamentoModel resumo, double y)
        {
            // When the profit margin is zero or less, the price shown is the subtotal. For example,
            // a subtotal of 150.00 prints "R$ 150.00". When the margin is positive, ValorTotal is
            // used as it is.
            double valorFinal = resumo.MargemDeLucro > 0 ? resumo.ValorTotal : resumo.ValorSubtotal;
            gfx.DrawString("Valor Total", fonteTotal, XBrushes.Black, new XPoint(Margem, y));
            // Drawn by the same baseline as the label, right-aligned at the right margin, so both
            // share the row.
            gfx.DrawString($"R$ {valorFinal:F2}", fonteTotal, XBrushes.Black, new XPoint(Margem + larguraUtil, y), XStringFormats.BaseLineRight);
        }
    }
}
