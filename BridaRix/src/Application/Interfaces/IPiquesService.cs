/*
 * Declares the mark contract: drawing a numbered mark with or without a local unit given as a list
 * of double arrays, applying a mark automatically on a given contour and getting back a string,
 * listing the defined mark numbers, getting a visual code per number, reading a reference click as
 * a fraction, and exposing the last manual diagnostic.
 */
using System;
using System.Collections.Generic;
using Corel.Interop.VGCore;
using BridaRix.Domain.Geometria;

namespace BridaRix.Application.Interfaces
{
    public interface IPiquesService
    {
        /// <param name="tamanho">Tamanho da marca.</param>
        void DesenharPique(int numeroMarca, bool platoComoCorcova = false, double? alturaOndaMm = null, TamanhoDaMarca tamanho = TamanhoDaMarca.Normal);
        void DesenharPique(int numeroMarca, List<double[]> unidadeLocal, bool platoComoCorcova = false, double? alturaOndaMm = null, TamanhoDaMarca tamanho = TamanhoDaMarca.Normal);
        /// <summary>
        /// Only the contour and mark number are required, so a call with just those two uses no
        /// local unit, no plateau as hump, Normal size.
        /// </summary>
        string AplicarMarcaAutomatica(Shape contorno, int numeroMarca, List<double[]> unidadeLocal = null, bool platoComoCorcova = false, double? fracaoPreferida = null, Action<string> logar = null, double? alturaOndaMm = null, TamanhoDaMarca tamanho = TamanhoDaMarca.Normal);
        IEnumerable<int> ObterNumerosDefinidos();
        string ObterCodigoVisual(int numeroMarca);
        bool TentarObterCliqueDeReferencia(out double fracaoReferencia, Action<string> logar = null);
        string UltimoDiagnosticoManual { get; }
        bool HasDoc();
    }
}
