/*
 * Finds how far a point sequence strays from the straight chord joining its first and last points,
 * as the largest perpendicular distance.
 */
using System;
using System.Collections.Generic;

namespace BridaRix.Domain.Geometria
{
    public static class AnaliseDeRetidao
    {
        /// <summary>
        /// O maior afastamento, em mm, entre os pontos da sequencia e a RETA que liga o primeiro ponto ao ultimo.
        /// </summary>
        public static double DesvioMaximoDaCorda(List<double[]> pontos)
        {
            // With fewer than two points there is no chord, so the deviation is 0.
            if (pontos == null || pontos.Count < 2)
                return 0;

            double x0 = pontos[0][0];
            double y0 = pontos[0][1];

            double x1 = pontos[pontos.Count - 1][0];
            double y1 = pontos[pontos.Count - 1][1];

            double dx = x1 - x0;
            double dy = y1 - y0;

            double comprimento = Math.Sqrt(dx * dx + dy * dy);

            // When the first and last points coincide there is no chord direction, so
            // double.MaxValue keeps the sequence from ever counting as straight.
            if (comprimento < 1e-9)
                return double.MaxValue;

            // Unit normal to the chord: for (0,0) to (3,4), the normal is (-0.8, 0.6), and point
            // (3,0) lies 2.4 away.
            double nx = -dy / comprimento;
            double ny = dx / comprimento;

            double maxDesvio = 0;

            foreach (double[] p in pontos)
            {
                double rx = p[0] - x0;
                double ry = p[1] - y0;

                double desvio = Math.Abs(rx * nx + ry * ny);
                if (desvio > maxDesvio)
                    maxDesvio = desvio;
            }

            return maxDesvio;
        }
    }
}
