/*
 * Builds the content stream of one PDF page as text, with a y axis that runs down from the top
 * edge and is flipped to PDF's upward axis as each operator is written. Drawing methods append
 * operators to a shared buffer in call order, so later calls paint over earlier ones. Conteudo
 * turns the accumulated text into bytes for DocumentoPdf to embed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BridaRix.Application
{
    /// <summary>
    /// Pagina do PDF com operadores grafhicos em PDF 
    /// na nossa orientacao , o eixo Y desce  , o PDF sobe 
    /// </summary>
    public class PaginaPdf
    {
        public double Largura { get; }
        public double Altura { get; }

        /// <summary>
        /// Operator text for the whole page, appended to by every drawing method.
        /// </summary>
        private readonly StringBuilder _c = new StringBuilder();

        public PaginaPdf(double largura, double altura)
        {
            Largura = largura;
            Altura = altura;
        }

        /// <summary>Texto do content stream como ISO-8859-1 (1 byte por caractere).</summary>
        internal byte[] Conteudo() =>
            _c.ToString().Select(ch => (byte)(ch < 256 ? ch : '?')).ToArray();

        // conversao do eixo Y (ponto 0 - superfice) 
        private string Y(double y) => DocumentoPdf.N(Altura - y);

        /// <summary>Coordenada PDF pura, sem inversao do eixo Y.</summary>
        private static string N(double v) => DocumentoPdf.N(v);

        public void Texto(double x, double yBase, string texto, double corpo,
            bool negrito = false, Alinhamento alinhamento = Alinhamento.Esquerda,
            double cinza = 0)
        {
            // Null or empty text draws nothing and emits no BT/ET block.
            if (string.IsNullOrEmpty(texto)) return;
            var largura = DocumentoPdf.LarguraDoTexto(texto, corpo, negrito);
            // Centro shifts left by half the measured width and Esquerda keeps x; any other value
            // right-aligns by shifting the full width.
            var inicio = alinhamento == Alinhamento.Centro ? x - largura / 2
                       : alinhamento == Alinhamento.Esquerda ? x
                       : x - largura;
            // The gray level sets the fill colour with g, which text uses. Bold picks font
            // resource F2, otherwise F1.
            _c.Append("BT " + N(cinza) + " g /" + (negrito ? "F2" : "F1") + " " + N(corpo) + " Tf " +
                      N(inicio) + " " + Y(yBase) + " Td " + DocumentoPdf.TextoPdf(texto) + " Tj ET\n");
        }

        public void Linha(double x1, double y1, double x2, double y2, double espessura = 0.5, double cinza = 0)
            => _c.Append(N(cinza) + " G " + N(espessura) + " w " + N(x1) + " " + Y(y1) + " m " + N(x2) + " " + Y(y2) + " l S\n");

        public void Retangulo(double x, double y, double largura, double altura,
            double? preenchimento, double contorno = 0.5, double cinzaDoContorno = 0)
        {
            // PDF re expects the lower-left corner, which in top-down coordinates is y + altura.
            // For example, with Altura 842, y 100 and altura 50, the corner is at 692.
            var caminho = N(x) + " " + Y(y + altura) + " " + N(largura) + " " + N(altura) + " re";
            // Fill plus outline uses B, fill only uses f and outline only uses S. With no fill and
            // zero outline nothing is emitted.
            if (preenchimento != null && contorno > 0)
                _c.Append(N(preenchimento.Value) + " g " + N(cinzaDoContorno) + " G " + N(contorno) + " w " + caminho + " B\n");
            else if (preenchimento != null)
                _c.Append(N(preenchimento.Value) + " g " + caminho + " f\n");
            else if (contorno > 0)
                _c.Append(N(cinzaDoContorno) + " G " + N(contorno) + " w " + caminho + " S\n");
        }

        /// <summary>Poligono fechado.</summary>
        public void Poligono(IList<double[]> pontos, double? preenchimento, double contorno = 0.6, double cinzaDoContorno = 0)
        {
            // Fewer than three points cannot close an area, so nothing is drawn.
            if (pontos == null || pontos.Count < 3) return;
            var caminho = new StringBuilder();
            caminho.Append(N(pontos[0][0]) + " " + Y(pontos[0][1]) + " m ");
            for (var i = 1; i < pontos.Count; i++)
                caminho.Append(N(pontos[i][0]) + " " + Y(pontos[i][1]) + " l ");
            caminho.Append("h ");
            var operador = preenchimento != null && contorno > 0 ? "B"
                         : preenchimento != null ? "f" : "S";
            // A null fill still writes gray 1, but S only strokes. 1 j gives round line joins.
            _c.Append(N(preenchimento ?? 1) + " g " + N(cinzaDoContorno) + " G " + N(contorno) + " w 1 j " +
                      caminho + operador + "\n");
        }

        public void Qr(double x, double y, double lado, bool[,] modulos)
        {
            var n = modulos.GetLength(0);
            // The side holds n modules plus a four-module quiet zone on each side. For example, n
            // 21 and lado 58 give md 2.
            var md = lado / (n + 8); // 4 modulos de margem de silencio
            // White background, fill only because the outline width is 0.
            Retangulo(x, y, lado, lado, 1, 0);
            var bits = new StringBuilder("0 g\n");
            for (var i = 0; i < n; i++)
            {
                var j = 0;
                while (j < n)
                {
                    if (!modulos[i, j]) { j++; continue; }
                    var j0 = j;
                    while (j < n && modulos[i, j]) j++;
                    var rx = x + (j0 + 4) * md;
                    var ry = y + (i + 4) * md;
                    bits.Append(N(rx) + " " + Y(ry + md) + " " + N((j - j0) * md) + " " + N(md) + " re\n");
                }
            }
            // One f fills every rectangle appended above in black.
            bits.Append("f\n");
            _c.Append(bits);
        }
    }
}
