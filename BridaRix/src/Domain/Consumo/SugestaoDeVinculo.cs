using System.Linq;
using System.Text;

namespace BridaRix.Domain.Consumo
{
    public static class SugestaoDeVinculo
    {
        /// <summary>
        /// O tipo de peça do desenho que responde pela faca: a igual, ou a do desenho contida no nome da faca (maior sai na frente, então "SOLA PR" pega "SOLA PRINCIPAL" antes de "SOLA"). É sugestão: quem confere é a tela.
        /// </summary>
        public static string Sugerir(string faca, System.Collections.Generic.IEnumerable<string> tiposDePeca)
        {
            // Only the piece name taken from the die is compared, after both sides are folded by
            // Normalizar, so case, accents, spaces and punctuation do not matter.
            string alvo = Normalizar(LeituraDeFaca.NomeDaPeca(faca));

            if (string.IsNullOrEmpty(alvo))
            {
                return null;
            }

            System.Collections.Generic.List<string> tipos = (tiposDePeca ?? System.Linq.Enumerable.Empty<string>()).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
            string igual = tipos.FirstOrDefault(t => Normalizar(t) == alvo);

            if (igual != null)
            {
                return igual;
            }

            // Names shorter than 4 characters after folding are never partial matches, which keeps
            // short type names from matching by accident; an exact match above has no such limit.
            return tipos
                .Where(t => Normalizar(t).Length >= 4 && (alvo.Contains(Normalizar(t)) || Normalizar(t).Contains(alvo)))
                .OrderByDescending(t => Normalizar(t).Length)
                .FirstOrDefault();
        }

        public static string Normalizar(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return "";
            }

            // FormD splits accented letters into a base letter plus a combining mark, and the
            // marks are then skipped, so "Peça" becomes "PECA".
            string sem = texto.Normalize(NormalizationForm.FormD);
            StringBuilder limpo = new StringBuilder();

            foreach (char c in sem)
            {
                System.Globalization.UnicodeCategory categoria = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);

                if (categoria == System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }

                // Spaces and punctuation are dropped, so "SOLA PR" and "SOLAPR" fold to the same
                // key.
                if (char.IsLetterOrDigit(c))
                {
                    limpo.Append(char.ToUpperInvariant(c));
                }
            }

            return limpo.ToString();
        }
    }
}
