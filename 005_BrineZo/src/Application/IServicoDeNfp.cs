using BrineZo.Domain.Geometria;

namespace BrineZo.Application
{
    /// <summary>
    /// Contract for no-fit and usable-region calculations; results are positioned in the
    /// coordinates of the rings passed in.
    /// </summary>
    public interface IServicoDeNfp
    {
        BrineZo.Domain.RegiaoNfp CalcularNfp(
            AnelPoligonal estacionaria,
            AnelPoligonal movel,
            double espacamentoMm = 0.0);

        BrineZo.Domain.RegiaoNfp CalcularAreaUtilNaChapa(
            BrineZo.Domain.RetanguloChapa chapa,
            AnelPoligonal peca);

        /// <summary>
        /// Spacing is kept between the part and the hole edge.
        /// </summary>
        BrineZo.Domain.RegiaoNfp CalcularAreaUtilDentroDoFuro(
            AnelPoligonal furo,
            AnelPoligonal peca,
            double espacamentoMm = 0.0);

        BrineZo.Domain.RegiaoNfp Subtrair(
            BrineZo.Domain.RegiaoNfp minuendo,
            BrineZo.Domain.RegiaoNfp subtraendo);

        BrineZo.Domain.RegiaoNfp SubtrairVarios(
            BrineZo.Domain.RegiaoNfp minuendo,
            System.Collections.Generic.IReadOnlyList<BrineZo.Domain.RegiaoNfp> subtraendos);
    }
}
