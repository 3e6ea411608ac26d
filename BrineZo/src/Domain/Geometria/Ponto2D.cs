/*
 * Immutable 2D point; ToString shows at most three decimals in the current culture's format.
 */
namespace BrineZo.Domain.Geometria
{
    public struct Ponto2D
    {
        public double X { get; }

        public double Y { get; }

        public Ponto2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public override string ToString()
        {
            return string.Format("({0:0.###}, {1:0.###})", X, Y);
        }
    }
}
