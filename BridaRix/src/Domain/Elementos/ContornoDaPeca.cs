/*
 * Holds a piece outline as one or more closed point rings and answers two questions about a point:
 * whether it lies inside, and how far it is from the nearest edge. The constructor drops rings
 * with fewer than three points and turns the rest into arrays. It also precomputes a bounding box,
 * which both queries use to reject far points cheaply, and a total area, which callers can use to
 * rank nested pieces. Each point is an array read as x at index 0 and y at index 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BridaRix.Domain.Elementos
{
    /// <summary>Contorno de uma peça (um ou mais trechos fechados) para saber se um ponto está dentro.</summary>
    public class ContornoDaPeca
    {
        private readonly List<double[][]> _trechos;
        private readonly double _minX;
        private readonly double _minY;
        private readonly double _maxX;
        private readonly double _maxY;

        public string NomePeca { get; }
        public double Area { get; }

        public ContornoDaPeca(string nomePeca, IEnumerable<IList<double[]>> trechos)
        {
            NomePeca = nomePeca;
            // A null input becomes an empty set. Rings under three points cannot enclose anything,
            // so they are dropped before any math.
            _trechos = (trechos ?? Enumerable.Empty<IList<double[]>>())
                .Where(t => t != null && t.Count >= 3)
                .Select(t => t.ToArray())
                .ToList();

            // The box starts inverted so the first point sets it. With no rings it stays inverted,
            // and Valido, checked first by both queries, is false.
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            double maxX = double.MinValue;
            double maxY = double.MinValue;
            double area = 0;
            foreach (double[][] trecho in _trechos)
            {
                double soma = 0;
                // j trails i by one and starts at the last point, so the first step closes the
                // ring from the last point back to the first.
                for (int i = 0, j = trecho.Length - 1; i < trecho.Length; j = i++)
                {
                    // Shoelace term. For the square (0,0),(1,0),(1,1),(0,1) the terms sum to 2,
                    // giving area 1.
                    soma += trecho[j][0] * trecho[i][1] - trecho[i][0] * trecho[j][1];
                    minX = Math.Min(minX, trecho[i][0]);
                    maxX = Math.Max(maxX, trecho[i][0]);
                    minY = Math.Min(minY, trecho[i][1]);
                    maxY = Math.Max(maxY, trecho[i][1]);
                }
                // Each ring adds its absolute area whatever its winding, so a hole ring increases
                // Area instead of reducing it.
                area += Math.Abs(soma) / 2.0;
            }
            _minX = minX;
            _minY = minY;
            _maxX = maxX;
            _maxY = maxY;
            Area = area;
        }

        public bool Valido => _trechos.Count > 0;

        // Par/ímpar sobre todos os trechos: furos da peça ficam de fora.
        public bool Contem(double x, double y)
        {
            if (!Valido || x < _minX || x > _maxX || y < _minY || y > _maxY)
            {
                return false;
            }
            bool dentro = false;
            foreach (double[][] trecho in _trechos)
            {
                for (int i = 0, j = trecho.Length - 1; i < trecho.Length; j = i++)
                {
                    double xi = trecho[i][0], yi = trecho[i][1];
                    double xj = trecho[j][0], yj = trecho[j][1];
                    // The edge straddles the horizontal line through y and crosses it to the right
                    // of x. The straddle test guarantees yj differs from yi, so the division is
                    // defined.
                    if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                    {
                        dentro = !dentro;
                    }
                }
            }
            return dentro;
        }

        public double DistanciaDaBorda(double x, double y, double limite)
        {
            // The box is widened by limite. Points outside it return MaxValue as "too far", but
            // points inside can still get an exact distance larger than limite.
            if (!Valido || x < _minX - limite || x > _maxX + limite || y < _minY - limite || y > _maxY + limite)
            {
                return double.MaxValue;
            }
            double menor = double.MaxValue;
            foreach (double[][] trecho in _trechos)
            {
                for (int i = 0, j = trecho.Length - 1; i < trecho.Length; j = i++)
                {
                    menor = Math.Min(menor, DistanciaAoSegmento(x, y, trecho[j][0], trecho[j][1], trecho[i][0], trecho[i][1]));
                }
            }
            return menor;
        }

        private static double DistanciaAoSegmento(double px, double py, double ax, double ay, double bx, double by)
        {
            double dx = bx - ax;
            double dy = by - ay;
            double comp2 = dx * dx + dy * dy;
            // t is the projection onto the segment, clamped to [0,1], and a zero-length segment
            // uses its start point. Example: segment (0,0)-(10,0) and point (15,3) give t = 1.5,
            // clamped to 1, so the distance is taken to (10,0), about 5.83.
            double t = comp2 <= 0 ? 0 : Math.Max(0, Math.Min(1, ((px - ax) * dx + (py - ay) * dy) / comp2));
            double ex = ax + t * dx - px;
            double ey = ay + t * dy - py;
            return Math.Sqrt(ex * ex + ey * ey);
        }
    }
}
