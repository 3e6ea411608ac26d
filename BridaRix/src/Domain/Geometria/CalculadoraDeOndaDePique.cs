using System.Collections.Generic;

namespace BridaRix.Domain.Geometria
{
    /// <summary>
    /// Geometria da onda do pique da marca.
    /// </summary>
    public static class CalculadoraDeOndaDePique
    {
        /// <summary>Largura de uma unidade da onda, em mm.</summary>
        public const double BumpWidth = 5.0;

        /// <summary>
        /// Largura do platô, em mm.
        /// </summary>
        public const double Plateau = 5.0;

        /// <summary>Altura do pique de uma unidade, em mm.</summary>
        public const double BumpHeight = 2.3745;

        /// <summary>
        /// Menor altura aceita. Com menos que isto o pique some e as curvas se misturam em um borrão.
        /// </summary>
        public const double AlturaMinimaMm = 0.5;

        /// <summary>
        /// Maior altura aceita.
        /// </summary>
        public const double AlturaMaximaMm = 10.0;

        /// <summary>
        /// Quanto multiplicar a altura de tudo que as marcas forem desenhar, para a marca ficar com a altura pedida.
        /// </summary>
        public static double FatorDeAltura(double? alturaDesejadaMm)
        {
            // A null, zero or negative height leaves the mark at its drawn size; anything else is
            // clamped to 0.5..10 mm first.
            if (alturaDesejadaMm == null || alturaDesejadaMm.Value <= 0) return 1.0;
            double altura = alturaDesejadaMm.Value;
            if (altura < AlturaMinimaMm) altura = AlturaMinimaMm;   // abaixo disso a marca deixa de ser legível
            if (altura > AlturaMaximaMm) altura = AlturaMaximaMm;
            // The factor is relative to the bump's own 2.3745 mm peak, so 2.3745 gives 1.0 and the
            // 10 mm maximum gives about 4.21.
            return altura / BumpHeight;                             // a régua é o próprio pique, não o caixilho
        }

        /// <summary>Fator de escala de cada tamanho da marca.</summary>
        public static double FatorDeTamanho(TamanhoDaMarca tamanho)
        {
            // Any size other than Medio or Reduzido, including values added later to the enum,
            // falls through to full scale.
            switch (tamanho)
            {
                case TamanhoDaMarca.Medio: return 0.8;
                case TamanhoDaMarca.Reduzido: return 0.6;
                default: return 1.0;
            }
        }

        /// <summary>A unidade sozinha (0..5 mm, começando em 0).</summary>
        public static List<double[]> AmostrarUnidadeLocal(int pontosPorBezier)
        {
            // The unit starts at the origin and each segment starts where the previous one ended,
            // so only the end point of each Bézier is stored.
            List<double[]> pontos = new List<double[]>();
            double x0 = 0, y0 = 0;
            pontos.Add(new double[] { x0, y0 });

            foreach (double[] seg in BumpSegments)
            {
                double x1 = x0, y1 = y0;
                double c1x = seg[0], c1y = seg[1], c2x = seg[2], c2y = seg[3];
                double x2 = seg[4], y2 = seg[5];

                // t starts at 1, not 0, so a segment's start point, which is the previous end
                // point, is never added twice. The list ends up with 1 + 4 × pontosPorBezier
                // points; zero or less points per Bézier returns just the origin.
                for (int i = 1; i <= pontosPorBezier; i++)
                {
                    double t = (double)i / pontosPorBezier;
                    double u = 1 - t;

                    // This is the cubic Bernstein form. At t = 0.5 on the first segment, x =
                    // 0.125·0 + 0.375·0.4495 + 0.375·1.2203 + 0.125·1.2824, which is about 0.787.
                    double x = u * u * u * x1 + 3 * u * u * t * c1x + 3 * u * t * t * c2x + t * t * t * x2;
                    double y = u * u * u * y1 + 3 * u * u * t * c1y + 3 * u * t * t * c2y + t * t * t * y2;
                    pontos.Add(new double[] { x, y });
                }

                x0 = x2;
                y0 = y2;
            }
            return pontos;
        }

        /// <summary>
        /// A onda sozinha nas posições dadas (sem o platô entre as unidades).
        /// </summary>
        public static List<double[]> AmostrarOndaLocal(double[] bumpStartsX, int pontosPorBezier) =>
            ComposicaoDeMarcas.Compor(AmostrarUnidadeLocal(pontosPorBezier), bumpStartsX);

        // As curvas de Bézier de uma unidade (0..5 mm): dois pontos de controle e o ponto final.
        private static readonly double[][] BumpSegments = new double[][]
        {
            new double[]{ 0.4495, 0.0000, 1.2203, 0.2713, 1.2824, 1.1744 },
            new double[]{ 1.3283, 1.8318, 1.8575, 2.3745, 2.5000, 2.3745 },
            new double[]{ 3.1425, 2.3745, 3.6717, 1.8318, 3.7176, 1.1744 },
            new double[]{ 3.7797, 0.2713, 4.5410, 0.0000, 5.0000, 0.0000 }
        };
    }
}
