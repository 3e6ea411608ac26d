using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaRix.Domain.Elementos
{
    /// <summary>
    /// Decide a FORMA de um contorno e mede as suas dimensões reais.
    /// Pura — recebe os pontos (em mm) do contorno.
    ///
    /// Por que analisar os pontos e não a caixa: um rasgo na diagonal fica com caixa enganosa.
    /// Aqui a forma sai por índices (circularidade + alongamento) e a dimensão sai do retângulo
    /// de área mínima (rotating calipers), independente da inclinação.
    /// </summary>
    public static class ClassificadorDeForma
    {
        /// <summary>A partir disto é círculo (4πA/P²).</summary>
        public const double CircularidadeMinima = 0.88;

        /// <summary>O maior lado da caixa até X vezes o menor ainda é círculo.</summary>
        public const double ProporcaoMaximaDoCirculo = 1.12;

        /// <summary>Comprimento exige ao menos este múltiplo da largura para ser rasgo (F × l).</summary>
        public const double AlongamentoMinimoDoRasgo = 1.4;

        /// <summary>Quanto a área real pode se desviar da área do corpo do rasgo (2 semicírculos + retângulo).</summary>
        public const double DesvioMaximoDoRasgo = 0.10;

        /// <summary>
        /// pontos fechados (sem repetir o primeiro) em mm; fechada=false é só um traço.
        /// </summary>
        public static MedidaDeForma Classificar(IList<double[]> pontos, bool fechada)
        {
            var medida = new MedidaDeForma { Fechada = fechada };
            // Fewer than two points gives an empty measure with Forma Outra and a zero centre.
            if (pontos == null || pontos.Count < 2) return medida;

            double minX = pontos.Min(p => p[0]), maxX = pontos.Max(p => p[0]);
            double minY = pontos.Min(p => p[1]), maxY = pontos.Max(p => p[1]);
            medida.CentroXMm = (minX + maxX) / 2.0;
            medida.CentroYMm = (minY + maxY) / 2.0;

            // Two points cannot enclose an area, so they are treated as an open stroke even when
            // marked closed.
            if (!fechada || pontos.Count < 3)
            {
                medida.Forma = FormaGeometrica.Aberta;
                double comp = 0;
                for (int i = 1; i < pontos.Count; i++) comp += Distancia(pontos[i - 1], pontos[i]);
                medida.ComprimentoDoTracoMm = comp;
                // Open strokes use the axis-aligned box, so tilted strokes measure larger than
                // they are.
                medida.LarguraMm = Math.Min(maxX - minX, maxY - minY);
                medida.ComprimentoMm = Math.Max(maxX - minX, maxY - minY);
                return medida;
            }

            // Circularidade do contorno: 1 para um círculo, bem menos para um rasgo alongado.
            double area = Math.Abs(Area(pontos));
            double perimetro = Perimetro(pontos);
            double caixaX = maxX - minX;
            double caixaY = maxY - minY;

            if (area > 0 && perimetro > 0)
            {
                // 4πA/P² is 1 for a perfect circle. A square gives about 0.785, which fails the
                // 0.88 threshold.
                double circularidade = 4 * Math.PI * area / (perimetro * perimetro);
                // The 1e-9 floor prevents division by zero on a zero-height box.
                double proporcaoDoCirculo = Math.Max(caixaX, caixaY) / Math.Max(1e-9, Math.Min(caixaX, caixaY));
                if (circularidade >= CircularidadeMinima && proporcaoDoCirculo <= ProporcaoMaximaDoCirculo)
                {
                    medida.Forma = FormaGeometrica.Circulo;
                    // Averages the box sides, which are equal to within 12% here.
                    medida.DiametroMm = (caixaX + caixaY) / 2.0;
                    medida.LarguraMm = medida.ComprimentoMm = medida.DiametroMm;
                    return medida;
                }
            }

            // Retângulo de área mínima: a medida não depende da inclinação do contorno.
            MenorRetangulo(pontos, out double largura, out double comprimento, out double angulo);

            medida.LarguraMm = largura;
            medida.ComprimentoMm = comprimento;
            medida.AnguloGraus = angulo;

            // Rasgo = retângulo com dois semicírculos nas pontas. A área real do rasgo bate com
            // o corpo (semicírculos + retângulo) quando as pontas são arredondadas.
            if (largura > 0 && comprimento >= AlongamentoMinimoDoRasgo * largura)
            {
                // The ideal slot area is a rectangle of (C−L)×L plus one full circle of diameter
                // L. Example: L 4, C 10 gives 24 + 12.57 = 36.57.
                double areaIdealDoRasgo = largura * (comprimento - largura)
                                          + Math.PI * largura * largura / 4.0;
                bool arredondadas = areaIdealDoRasgo > 0
                    && Math.Abs(area / areaIdealDoRasgo - 1.0) <= DesvioMaximoDoRasgo;

                // Área certa não basta: diamante ou letra podem ter área de rasgo e não ser
                // rasgo — as pontas do traçado não são semicírculos.
                if (arredondadas && PontasArredondadas(pontos, angulo, largura, comprimento))
                {
                    medida.Forma = FormaGeometrica.Rasgo;
                    return medida;
                }
            }

            medida.Forma = FormaGeometrica.Outra;
            return medida;
        }

        /// <summary>
        /// Nas duas pontas do eixo maior, os pontos que passam de (meio comprimento − folga)
        /// precisam ficar perto do eixo, como num semicírculo. Se algum se afasta do eixo em
        /// 0,8 do raio ou mais, a ponta não é arredondada.
        /// </summary>
        public static bool PontasArredondadas(IList<double[]> pontos, double anguloGraus,
                                              double largura, double comprimento)
        {
            double t = anguloGraus * Math.PI / 180.0;
            double cos = Math.Cos(-t), sin = Math.Sin(-t);
            // Rotates by −angle so the long axis of the rectangle lies along X.
            var r = pontos.Select(p => new[] { p[0] * cos - p[1] * sin, p[0] * sin + p[1] * cos }).ToList();

            double x0 = r.Min(q => q[0]), x1 = r.Max(q => q[0]);
            double y0 = r.Min(q => q[1]), y1 = r.Max(q => q[1]);
            // After rotation the long axis may still be X or Y; the wider extent is taken as the
            // length.
            bool compEmU = (x1 - x0) >= (y1 - y0);

            double raio = largura / 2.0;
            if (raio <= 0) return false;
            double cu = (x0 + x1) / 2.0, cv = (y0 + y1) / 2.0;
            double meio = comprimento / 2.0;
            // Also 10% of the radius: points this close to an end count as that end.
            double tolerancia = DesvioMaximoDoRasgo * raio;

            foreach (int lado in new[] { -1, 1 })
            {
                var faixa = r.Where(q => (compEmU ? q[0] - cu : q[1] - cv) * lado
                                         >= meio - tolerancia).ToList();
                if (faixa.Count == 0) return false;
                // A semicircle tip stays near the axis; a square or pointed end reaches the sides.
                double maxLateral = faixa.Max(q => Math.Abs(compEmU ? q[1] - cv : q[0] - cu));
                if (maxLateral >= 0.8 * raio) return false;
            }
            return true;
        }

        /// <summary>
        /// A medida que nasce de uma elipse conhecida pela largura, altura e centro: círculo
        /// quando a proporção cabe na do círculo; senão Outra, com largura e comprimento.
        /// </summary>
        public static MedidaDeForma DeElipse(double larguraMm, double alturaMm, double centroXMm, double centroYMm)
        {
            // Same 1e-9 floor as in Classificar; a zero-sized ellipse comes out as Outra with both
            // sides zero.
            double proporcao = Math.Max(larguraMm, alturaMm)
                               / Math.Max(1e-9, Math.Min(larguraMm, alturaMm));

            var medida = new MedidaDeForma { Fechada = true, CentroXMm = centroXMm, CentroYMm = centroYMm };
            if (proporcao <= ProporcaoMaximaDoCirculo)
            {
                medida.Forma = FormaGeometrica.Circulo;
                medida.DiametroMm = (larguraMm + alturaMm) / 2.0;
                medida.LarguraMm = medida.ComprimentoMm = medida.DiametroMm;
            }
            else
            {
                medida.Forma = FormaGeometrica.Outra;
                medida.LarguraMm = Math.Min(larguraMm, alturaMm);
                medida.ComprimentoMm = Math.Max(larguraMm, alturaMm);
            }
            return medida;
        }

        public static double Area(IList<double[]> p)
        {
            double s = 0;
            for (int i = 0; i < p.Count; i++)
            {
                double[] a = p[i], b = p[(i + 1) % p.Count];
                // Shoelace formula: the sign follows winding order, so callers take Abs.
                s += a[0] * b[1] - b[0] * a[1];
            }
            return s / 2.0;
        }

        public static double Perimetro(IList<double[]> p)
        {
            double s = 0;
            // Includes the closing segment from the last point back to the first.
            for (int i = 0; i < p.Count; i++) s += Distancia(p[i], p[(i + 1) % p.Count]);
            return s;
        }

        private static double Distancia(double[] a, double[] b)
        {
            double dx = a[0] - b[0], dy = a[1] - b[1];
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Retângulo de área mínima pelo método dos calipers sobre o envelope convexo.
        /// Saída em mm: largura (menor lado), comprimento (maior) e o ângulo do eixo maior.
        /// </summary>
        public static void MenorRetangulo(IList<double[]> pontos, out double largura, out double comprimento, out double anguloGraus)
        {
            var convexo = Envoltoria(pontos);
            largura = comprimento = anguloGraus = 0;
            // Collinear or single points leave all three outputs at zero.
            if (convexo.Count < 2) return;

            double areaMinima = double.MaxValue;

            for (int i = 0; i < convexo.Count; i++)
            {
                // One side of the minimum rectangle always lies on a hull edge, so testing every
                // edge is enough.
                double[] a = convexo[i], b = convexo[(i + 1) % convexo.Count];
                double angulo = Math.Atan2(b[1] - a[1], b[0] - a[0]);
                double cos = Math.Cos(-angulo), sin = Math.Sin(-angulo);

                double minU = double.MaxValue, maxU = double.MinValue;
                double minV = double.MaxValue, maxV = double.MinValue;
                foreach (var p in convexo)
                {
                    double u = p[0] * cos - p[1] * sin;
                    double v = p[0] * sin + p[1] * cos;
                    if (u < minU) minU = u;
                    if (u > maxU) maxU = u;
                    if (v < minV) minV = v;
                    if (v > maxV) maxV = v;
                }

                double l1 = maxU - minU, l2 = maxV - minV;
                double area = l1 * l2;

                // Strict less-than keeps the first edge on ties.
                if (area < areaMinima)
                {
                    areaMinima = area;
                    // Eixo maior em graus, sempre relativo ao eixo X.
                    double anguloEmGraus = angulo * 180.0 / Math.PI;
                    if (l1 >= l2)
                    {
                        comprimento = l1; largura = l2;
                    }
                    else
                    {
                        comprimento = l2; largura = l1;
                        anguloEmGraus += 90.0;
                    }
                    // Normalises to 0..180, since an axis at 190° is the same as one at 10°.
                    anguloGraus = ((anguloEmGraus % 180) + 180) % 180;
                }
            }
        }

        // Cadeia monotone de Andrew.
        private static List<double[]> Envoltoria(IList<double[]> pontos)
        {
            var pts = pontos.OrderBy(q => q[0]).ThenBy(q => q[1]).ToList();
            // Two points return as they are, sorted.
            if (pts.Count < 3) return pts;

            var hull = new List<double[]>();
            Func<double[], double[], double[], double> cross =
                (o, a, b) => (a[0] - o[0]) * (b[1] - o[1]) - (a[1] - o[1]) * (b[0] - o[0]);

            foreach (var p in pts)
            {
                // A cross product ≤ 0 drops collinear points, which keeps the hull free of
                // repeated edges for the calipers.
                while (hull.Count >= 2 && cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }

            // The upper chain may not pop into the lower one.
            int meio = hull.Count + 1;
            for (int i = pts.Count - 2; i >= 0; i--)
            {
                var p = pts[i];
                while (hull.Count >= meio && cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }

            // The last point repeats the first.
            hull.RemoveAt(hull.Count - 1);
            return hull;
        }
    }
}
