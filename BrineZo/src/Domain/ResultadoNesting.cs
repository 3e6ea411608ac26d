/*
 * Nesting outcome for one sheet: placed pieces, pieces left out, and whether the run was
 * cancelled.
 */
using System.Collections.Generic;

namespace BrineZo.Domain
{
    public class ResultadoNesting
    {
        public List<PosicionamentoDePeca> Posicionadas { get; } = new List<PosicionamentoDePeca>();

        public List<PecaParaEncaixe> NaoEncaixadas { get; } = new List<PecaParaEncaixe>();

        public bool Cancelado { get; set; }
    }
}
