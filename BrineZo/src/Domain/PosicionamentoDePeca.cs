/*
 * Placement of one piece on a sheet or strip: the rotation chosen for it in degrees and its X and
 * Y offsets.
 */
namespace BrineZo.Domain
{
    public class PosicionamentoDePeca
    {
        public PecaParaEncaixe Peca { get; }

        public double AnguloGraus { get; }

        public double DeltaX { get; }

        public double DeltaY { get; }

        public PosicionamentoDePeca(PecaParaEncaixe peca, double anguloGraus, double deltaX, double deltaY)
        {
            Peca = peca;
            AnguloGraus = anguloGraus;
            DeltaX = deltaX;
            DeltaY = deltaY;
        }
    }
}
