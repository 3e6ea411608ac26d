/*
 * Declares a document check and a read of drawing pieces that also reports its scope.
 */
using BridaRix.Domain.Consumo;
using System.Collections.Generic;

namespace BridaRix.Application.Interfaces
{
    public interface IPecasDoDesenhoService
    {
        bool HasDoc();
        List<PecaDoDesenho> LerPecas(out string escopo);
    }
}
