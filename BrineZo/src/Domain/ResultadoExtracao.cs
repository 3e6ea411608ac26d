/*
 * Pieces extracted for nesting, with the warnings raised along the way; both lists start empty.
 */
using System.Collections.Generic;

namespace BrineZo.Domain
{
    public class ResultadoExtracao
    {
        public List<PecaParaEncaixe> Pecas { get; } = new List<PecaParaEncaixe>();

        public List<string> Avisos { get; } = new List<string>();
    }
}
