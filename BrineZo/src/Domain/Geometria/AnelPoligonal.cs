/*
 * Immutable polygon ring: the constructor copies the points into a list, and every transform
 * returns a new ring instead of changing this one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrineZo.Domain.Geometria
{
    public class AnelPoligonal
    {
        public IReadOnlyList<Ponto2D> Pontos { get; }

        public AnelPoligonal(IEnumerable<Ponto2D> pontos)
        {
            Pontos = pontos.ToList();
        }

        /// <summary>
        /// Área com sinal pelo shoelace: positiva em sentido anti-horário, negativa em horário.
        /// </summary>
        public double AreaComSinal()
        {
            double soma = 0.0;
            // An empty ring gives area 0. The modulo pairs the last point with the first to close
            // the ring; for example, the square (0,0),(1,0),(1,1),(0,1) sums to 2, giving an area
            // of 1.
            int n = Pontos.Count;
            for (int i = 0; i < n; i++)
            {
                Ponto2D a = Pontos[i];
                Ponto2D b = Pontos[(i + 1) % n];
                soma += a.X * b.Y - b.X * a.Y;
            }
            return soma / 2.0;
        }

        public double AreaAbsoluta() => Math.Abs(AreaComSinal());

        public AnelPoligonal Deslocar(double dx, double dy) =>
            new AnelPoligonal(Pontos.Select(p => new Ponto2D(p.X + dx, p.Y + dy)));

        public AnelPoligonal Rotacionar(double anguloGraus)
        {
            // Rotates counterclockwise about the origin, not the ring's centre, so 90° maps (1,0)
            // to about (0,1).
            double rad = anguloGraus * Math.PI / 180.0;
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);
            return new AnelPoligonal(Pontos.Select(p =>
                new Ponto2D(p.X * cos - p.Y * sin, p.X * sin + p.Y * cos)));
        }
    }
}
