using System.Collections.Generic;
using BrineZo.Domain.Geometria;

namespace BrineZo.Domain
{
    public class RetanguloChapa
    {
        public double Largura { get; }

        public double Altura { get; }

        public RetanguloChapa(double largura, double altura)
        {
            Largura = largura;
            Altura = altura;
        }

        /// <summary>
        /// Contorno da chapa como anel de 4 vértices em sentido anti-horário, com origem no canto inferior esquerdo.
        /// </summary>
        public AnelPoligonal ParaAnel()
        {
            // Listed counter-clockwise, so AreaComSinal returns +Largura × Altura. For example,
            // 1000 × 500 gives 500000.
            return new AnelPoligonal(new List<Ponto2D>
            {
                new Ponto2D(0.0, 0.0),
                new Ponto2D(Largura, 0.0),
                new Ponto2D(Largura, Altura),
                new Ponto2D(0.0, Altura),
            });
        }
    }
}
