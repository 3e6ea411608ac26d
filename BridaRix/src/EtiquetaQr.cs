using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BridaRix
{
    /// <summary>
    /// Etiqueta do corte em PNG para o CorelDRAW importar já numerada.
    ///
    /// Sai o código com a legenda escrita junto: o código de barras às vezes vai fora do
    /// enquadramento da moldura e aí, no Corel, não dá para saber qual é qual. Com o nome
    /// ao lado, não tem como errar.
    /// </summary>
    public static class EtiquetaQr
    {
        /// <summary>Pixels para cada módulo do QR. Como a imagem sai em 300 dpi, 12 px ≈ 1 mm impresso - legível com folga.</summary>
        private const int PixelsPorModulo = 12;
        private const int ZonaDeSilencio = 4;
        private const double Dpi = 300;
        // Largura mínima em pixels (~76 mm em 300 dpi), para o código sempre aparecer com
        // tamanho decente no desenho final.
        private const double LarguraMinimaPx = 900;

        /// <summary>
        /// Grava a etiqueta (QR + texto embaixo, fundo branco) e devolve o caminho.
        /// </summary>
        public static string Gravar(string caminhoPng, string conteudo, IList<string> legendas)
        {
            // Module grid from CodigoQr, read as square with side n and indexed [y, x].
            bool[,] modulos = Application.CodigoQr.Gerar(conteudo);
            int n = modulos.GetLength(0);

            // Example: n = 25 gives (25 + 8) × 12 = 396 px, which is below 900, so the canvas
            // width becomes 900.
            double larguraQr = (n + 2 * ZonaDeSilencio) * PixelsPorModulo;
            double largura = Math.Max(larguraQr, LarguraMinimaPx);
            double margem = 30;

            var fonte = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var fonteNegrito = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            // FormattedText's pixelsPerDip is set so text is laid out as if the final 300 dpi
            // applied; the 96 dpi render and the 300 dpi relabel below rely on this.
            const double emPontos = 3.125; // pixels por DIP: 300 dpi / 96.

            // Uma linha por legenda: a primeira em negrito, as demais menores, empilhadas.
            var linhas = new List<FormattedText>();
            for (int i = 0; i < (legendas?.Count ?? 0); i++)
            {
                var linha = new FormattedText(legendas[i] ?? "", new CultureInfo("pt-BR"),
                    FlowDirection.LeftToRight, i == 0 ? fonteNegrito : fonte, i == 0 ? 34 : 26, Brushes.Black, emPontos)
                {
                    MaxTextWidth = largura - 2 * margem,
                    TextAlignment = TextAlignment.Center
                };
                linhas.Add(linha);
            }
            const double entreLinhas = 8;
            double alturaTexto = linhas.Sum(t => t.Height + entreLinhas);
            // The QR block includes its quiet zone, so it provides the top padding; the text
            // begins right under it, and margem is added only at the bottom.
            double altura = larguraQr + alturaTexto + margem;

            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, largura, altura));

                // QR centralizado no que ele precisa de espaço; o resto do fundo é sobra, não QR.
                double xQr = (largura - larguraQr) / 2 + ZonaDeSilencio * PixelsPorModulo;
                double yQr = ZonaDeSilencio * PixelsPorModulo;
                var modulosQr = new GeometryGroup();
                for (int y = 0; y < n; y++)
                    for (int x = 0; x < n; x++)
                        if (modulos[y, x])
                            modulosQr.Children.Add(new RectangleGeometry(
                                new Rect(xQr + x * PixelsPorModulo, yQr + y * PixelsPorModulo, PixelsPorModulo, PixelsPorModulo)));
                modulosQr.Freeze();
                dc.DrawGeometry(Brushes.Black, null, modulosQr);

                double yTexto = larguraQr;
                foreach (FormattedText linha in linhas)
                {
                    dc.DrawText(linha, new Point(margem, yTexto));
                    yTexto += linha.Height + entreLinhas;
                }
            }

            // Rendered at 96 dpi so one DIP equals one pixel and the layout sizes above are in
            // pixels.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(largura), (int)Math.Ceiling(altura), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);

            // Sobe para 300 dpi para o Corel importar em tamanho real.
            var emAltaResolucao = BitmapSource.Create(
                bitmap.PixelWidth, bitmap.PixelHeight, Dpi, Dpi,
                PixelFormats.Pbgra32, null, Pixels(bitmap), bitmap.PixelWidth * 4);

            // Creates the target folder when missing; a bare file name, which has an empty
            // directory, would make this call throw.
            Directory.CreateDirectory(Path.GetDirectoryName(caminhoPng));
            var codificador = new PngBitmapEncoder();
            codificador.Frames.Add(BitmapFrame.Create(emAltaResolucao));

            // Grava em arquivo temporário e troca no fim, para nunca deixar meio arquivo no destino.
            string temporario = caminhoPng + ".tmp";
            using (var fluxo = new FileStream(temporario, FileMode.Create, FileAccess.Write))
                codificador.Save(fluxo);
            // File.Move will not overwrite in .NET Framework, so the old PNG is deleted first; in
            // between, the destination briefly has no file.
            if (File.Exists(caminhoPng)) File.Delete(caminhoPng);
            File.Move(temporario, caminhoPng);

            return caminhoPng;
        }

        private static byte[] Pixels(BitmapSource origem)
        {
            var bytes = new byte[origem.PixelWidth * origem.PixelHeight * 4];
            origem.CopyPixels(bytes, origem.PixelWidth * 4, 0);
            return bytes;
        }

        /// <summary>Nome do PNG ao lado do arquivo de corte: "Corte_x.cdr" → "Corte_x_QR.png".</summary>
        public static string CaminhoAoLado(string arquivoDeCorte)
        {
            string pasta = Path.GetDirectoryName(arquivoDeCorte) ?? "";
            string nome = Path.GetFileNameWithoutExtension(arquivoDeCorte);
            // The extension is dropped and the PNG goes in the same folder as the cutting file.
            return Path.Combine(pasta, nome + "_QR.png");
        }
    }
}
