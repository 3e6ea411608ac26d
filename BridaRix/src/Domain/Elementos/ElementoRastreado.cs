/*
 * Holds one element found by tracking: the drawing shape id and page, its names and layer, the
 * containing piece's data, its recognized type and its measurement. Read-only text properties
 * format these values for display. Being loose is derived from the piece name. When a value is
 * missing, the text properties show placeholder strings such as "—", "(sem nome)" or "(solto, fora
 * de peça)" in its place.
 */
using System.Globalization;

namespace BridaRix.Domain.Elementos
{
    /// <summary>Um elemento achado no rastreio: a forma no desenho, a peça que o contém e a medida.</summary>
    public class ElementoRastreado
    {
        public int IdDaForma { get; set; }
        public int Pagina { get; set; }
        public string Nome { get; set; }
        public string Camada { get; set; }
        public string Elemento { get; set; }
        public string NomePeca { get; set; }
        public string TipoPeca { get; set; }
        public string Modelo { get; set; }
        public int? Numeracao { get; set; }
        public string Classe { get; set; }
        public string Sentido { get; set; }
        public TipoDeElementoRastreado Tipo { get; set; }
        public string DetalheDoTipo { get; set; }
        /// <summary>
        /// Starts non-null but can be set to null, which MedidaTexto guards against with ?. and a
        /// dash.
        /// </summary>
        public MedidaDeForma Medida { get; set; } = new MedidaDeForma();

        // Solto = fora de qualquer peça.
        public bool Solto => string.IsNullOrEmpty(NomePeca);

        public string TipoTexto
        {
            get
            {
                // Qualquer shows "—" rather than "Qualquer". A non-empty detail is appended after
                // a middle dot, so Pino with detail X reads "Pino · X".
                if (Tipo != TipoDeElementoRastreado.Qualquer)
                {
                    return NomeDoTipo(Tipo) + (string.IsNullOrEmpty(DetalheDoTipo) ? "" : " · " + DetalheDoTipo);
                }
                return "—";
            }
        }

        public string MedidaTexto => Medida?.Descrever() ?? "—";

        public string PecaTexto => Solto ? "(solto, fora de peça)" : NomePeca;

        /// <summary>
        /// Invariant culture gives plain digits independent of the machine's locale.
        /// </summary>
        public string NumeracaoTexto => Numeracao.HasValue
            ? Numeracao.Value.ToString(CultureInfo.InvariantCulture)
            : "—";

        public string ElementoTexto => string.IsNullOrEmpty(Elemento) ? "(sem nome)" : Elemento;

        public string ClasseTexto
        {
            get
            {
                if (!string.IsNullOrEmpty(Classe))
                {
                    return Classe;
                }
                // Three outcomes: the class itself, "—" for a loose element, or "(sem classe)" for
                // an element inside a piece with no class. That last text is the same as
                // CriterioDeRastreio.SemClasse.
                return Solto ? "—" : "(sem classe)";
            }
        }

        public static string NomeDoTipo(TipoDeElementoRastreado t)
        {
            switch (t)
            {
                case TipoDeElementoRastreado.Circulo: return "Círculo";
                case TipoDeElementoRastreado.Vazador: return "Vazador";
                case TipoDeElementoRastreado.Pino: return "Pino";
                case TipoDeElementoRastreado.Pique: return "Pique";
                case TipoDeElementoRastreado.Rasgo: return "Rasgo";
                // Covers Qualquer and any unlisted value.
                default: return "Qualquer";
            }
        }
    }
}
