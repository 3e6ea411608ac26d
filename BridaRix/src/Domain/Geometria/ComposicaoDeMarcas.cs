using System.Collections.Generic;

namespace BridaRix.Domain.Geometria
{
    /// <summary>
    /// Pura: não conhece tamanho, altura nem posição nenhuma
    /// </summary>
    public static class ComposicaoDeMarcas
    {
        /// <summary>
        /// This is a default factor; nothing in this file reads it.
        /// </summary>
        public const double FatorAlturaPadraoDoPlato = 0.5;

        /// <summary>
        /// Repete a unidade nas posições dadas e liga as unidades com um traço reto na base - uma em cada posição.
        /// </summary>
        public static List<double[]> Compor(List<double[]> unidadeLocal, double[] bumpStartsX)
        {
            var pontos = new List<double[]>();
            // The start is placed at (0,0) even if the first position is further right, so a
            // leading base line is drawn up to it.
            pontos.Add(new double[] { 0, 0 });

            double xAnterior = 0;
            for (int i = 0; i < bumpStartsX.Length; i++)
            {
                double xInicio = bumpStartsX[i];

                // Liga o fim da unidade anterior ao início desta com um traço reto na base
                if (xInicio > xAnterior + 1e-6)
                    pontos.Add(new double[] { xInicio, 0 });

                foreach (double[] p in unidadeLocal)
                {
                    pontos.Add(new double[] { xInicio + p[0], p[1] });
                }

                // The unit width is fixed here at 5 mm, the same as BumpWidth.
                xAnterior = xInicio + 5.0;
            }
            return pontos;
        }

        /// <summary>
        /// Escala só a altura dos pontos pelo fator dado; a largura não muda.
        /// </summary>
        public static List<double[]> EscalarAltura(List<double[]> unidadeLocal, double fatorAltura)
        {
            var resultado = new List<double[]>(unidadeLocal.Count);
            foreach (double[] p in unidadeLocal)
                resultado.Add(new double[] { p[0], p[1] * fatorAltura });
            return resultado;
        }

        /// <summary>
        /// Faz o plateau virar parte da mesma curva da marca: onde o bit é falso entra a unidade rebaixada.
        /// </summary>
        public static List<double[]> ComporComPlatoComoCorcova(
            List<double[]> unidadeLocal,
            bool[] bits,
            double fatorAlturaPlato)
        {
            List<double[]> unidadeRebaixada =
                EscalarAltura(unidadeLocal, fatorAlturaPlato);

            List<double[]> pontos =
                new List<double[]>();

            pontos.Add(
                new double[] { 0, 0 }
            );

            const double threshold = 5.0;

            for (int i = 0; i < bits.Length; i++)
            {
                // Here every bit takes exactly one 5 mm slot with no gap, unlike Compor, which
                // takes free positions.
                double phase = i * threshold;

                // A false bit places the same bump shape scaled by fatorAlturaPlato, so the curve
                // stays continuous rather than dropping to a flat line.
                List<double[]> forma =
                    bits[i]
                        ? unidadeLocal
                        : unidadeRebaixada;

                // Each unit begins with its own (0,0) point, so from the second unit on, a point
                // repeats the previous unit's end point.
                foreach (double[] p in forma)
                {
                    pontos.Add(
                        new double[]
                        {
                            phase + p[0],
                            p[1]
                        });
                }
            }

            return pontos;
        }
    }
}
