/*
 * Outcome of applying placements: how many were applied, plus collected error messages.
 */
using System.Collections.Generic;

namespace BrineZo.Domain
{
    public class ResultadoAplicacao
    {
        public List<string> Erros { get; } = new List<string>();

        public int Aplicadas { get; set; }
    }
}
