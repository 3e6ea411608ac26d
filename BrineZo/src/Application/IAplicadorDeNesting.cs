/*
 * Contract for applying computed part placements to the drawing, either on one sheet or on several
 * sheets laid out with a gap between them (20 mm by default).
 */
using System.Collections.Generic;

using Corel.Interop.VGCore;
using BrineZo.Domain;
using BrineZo.Domain.Geometria;

namespace BrineZo.Application
{
    public interface IAplicadorDeNesting
    {
        BrineZo.Domain.ResultadoAplicacao Aplicar(
            IReadOnlyList<PosicionamentoDePeca> posicionamentos,
            RetanguloChapa chapa = null);

        BrineZo.Domain.ResultadoAplicacao AplicarMultiplasChapas(
            IReadOnlyList<BrineZo.Domain.ChapaParaAplicar> chapas,
            double espacamentoEntreChapasMm = 20.0);
    }
}
