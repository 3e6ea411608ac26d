using System.Collections.Generic;
using BrineZo.Domain.Geometria;

namespace BrineZo.Domain
{
    /// <summary>
    /// Região do NFP que um encaixe pode ocupar, formada por um ou mais anéis.
    /// </summary>
    public class RegiaoNfp
    {
        public IReadOnlyList<AnelPoligonal> Aneis { get; }

        public RegiaoNfp(IReadOnlyList<AnelPoligonal> aneis)
        {
            Aneis = aneis;
        }

        /// <summary>
        /// Throws when Aneis is null.
        /// </summary>
        public bool Vazia => Aneis.Count == 0;
    }
}
