using System.Collections.Generic;
using System.Linq;

namespace BridaRix.Domain.Elementos
{
    /// <summary>Acha a peça de um elemento: a menor que o contém ou, para traços abertos, a de borda mais próxima.</summary>
    public class LocalizadorDePecas
    {
        /// <summary>
        /// How far an open stroke may sit from a piece edge and still belong to that piece.
        /// </summary>
        public const double DistanciaMaximaDoPiqueMm = 8.0;

        private readonly List<ContornoDaPeca> _contornos;

        public LocalizadorDePecas(IEnumerable<ContornoDaPeca> contornos)
        {
            _contornos = (contornos ?? Enumerable.Empty<ContornoDaPeca>())
                .Where(c => c != null && c.Valido)
                .ToList();
        }

        public int Quantidade => _contornos.Count;

        public string Localizar(double x, double y, bool tracoAberto)
        {
            // With nested pieces the smallest containing area wins, so an inner piece beats the
            // outline around it.
            ContornoDaPeca dentro = _contornos
                .Where(c => c.Contem(x, y))
                .OrderBy(c => c.Area)
                .FirstOrDefault();
            if (dentro != null)
            {
                return dentro.NomePeca;
            }
            if (!tracoAberto)
            {
                return null;
            }

            // Pique fica na borda: vale a peça cuja borda está mais perto, até o limite.
            ContornoDaPeca maisPerto = null;
            // The search starts at the limit, so a stroke farther than 8 mm returns null. Ties go
            // to the later contour because of <=.
            double menor = DistanciaMaximaDoPiqueMm;
            foreach (ContornoDaPeca c in _contornos)
            {
                double dist = c.DistanciaDaBorda(x, y, DistanciaMaximaDoPiqueMm);
                if (dist <= menor)
                {
                    menor = dist;
                    maisPerto = c;
                }
            }
            return maisPerto?.NomePeca;
        }
    }
}
