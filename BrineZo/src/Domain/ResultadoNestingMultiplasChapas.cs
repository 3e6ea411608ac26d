/*
 * Outcome of nesting across several sheets: sheet-and-result pairs, pieces left over, and a
 * cancellation flag.
 */
using System.Collections.Generic;

namespace BrineZo.Domain
{
    public class ResultadoNestingMultiplasChapas
    {
        public List<ChapaComResultado> Chapas { get; } = new List<ChapaComResultado>();

        public List<PecaParaEncaixe> NaoEncaixadas { get; } = new List<PecaParaEncaixe>();

        public bool Cancelado { get; set; }
    }
}
