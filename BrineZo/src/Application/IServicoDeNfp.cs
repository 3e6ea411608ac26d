using BrineZo.Domain;
using BrineZo.Domain.Geometria;

namespace BrineZo.Application
{
    /// <summary>
    /// Contract for no-fit and usable-region calculations; results are positioned in the
    /// coordinates of the rings passed in.
    /// </summary>
    /// <remarks>
    /// Contract for the free placement regions used in nesting. Every method returns a RegiaoNfp,
    /// so results can be chained through Subtrair and SubtrairVarios.
    /// </remarks>
    public interface IServicoDeNfp
    {
        /// <summary>
        /// Spacing is in millimetres and defaults to zero, meaning parts may touch.
        /// </summary>
        RegiaoNfp CalcularNfp(AnelPoligonal estacionaria, AnelPoligonal movel, double espacamentoMm = 0);
        RegiaoNfp CalcularAreaUtilNaChapa(RetanguloChapa chapa, AnelPoligonal peca);
        /// <summary>
        /// Spacing is kept between the part and the hole edge.
        /// </summary>
        RegiaoNfp CalcularAreaUtilDentroDoFuro(AnelPoligonal furo, AnelPoligonal peca, double espacamentoMm = 0);
        RegiaoNfp Subtrair(RegiaoNfp minuendo, RegiaoNfp subtraendo);
        RegiaoNfp SubtrairVarios(RegiaoNfp minuendo, System.Collections.Generic.IReadOnlyList<RegiaoNfp> subtraendos);
        /// <summary>
        /// The stationary ring is given unrotated, with its angle and offset passed separately,
        /// instead of being pre-positioned.
        /// </summary>
        RegiaoNfp CalcularNfpPorAnguloRelativo(
            AnelPoligonal baseEstacionaria, double anguloEstacionaria, double dxEstacionaria, double dyEstacionaria,
            AnelPoligonal baseMovel, double anguloMovel, double espacamentoMm = 0);
        DiagnosticoDeDesempenho Diagnostico { get; }
    }
}
