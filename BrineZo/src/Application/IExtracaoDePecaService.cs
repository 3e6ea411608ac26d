/*
 * Contract that turns a drawing selection into extracted parts.
 */
using Corel.Interop.VGCore;
using BrineZo.Domain;

namespace BrineZo.Application
{
    public interface IExtracaoDePecaService
    {
        ResultadoExtracao ExtrairPecas(ShapeRange selecao);
    }
}
