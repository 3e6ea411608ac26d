using System.IO;

namespace BridaRix.Domain.Projetos
{
    /// <summary>
    /// O projeto tal como o buscador o encontrou: a pasta e a ficha que tem dentro dela.
    ///
    /// Um projeto sem ficha continua sendo um projeto, e por isso a ficha pode não existir.
    /// </summary>
    public class ProjetoEncontrado
    {
        /// <summary>A pasta do projeto.</summary>
        public string Pasta { get; set; }

        /// <summary>Null quando a ficha não pôde ser lida: o projeto aparece do mesmo jeito, e a falta é dita.</summary>
        public Projeto Projeto { get; set; }

        /// <summary>Explica por que a ficha ficou de fora, quando ficou.</summary>
        public string Erro { get; set; }

        /// <summary>
        /// Path.GetFileName drops the directory; a null Pasta gives an empty name.
        /// </summary>
        public string NomeDaPasta => Path.GetFileName(Pasta ?? "");

        /// <summary>
        /// A folder with no ficha, or a blank model, is listed under its folder name.
        /// </summary>
        public string Modelo => !string.IsNullOrWhiteSpace(Projeto?.Modelo)
                                ? Projeto.Modelo
                                : NomeDaPasta;

        public string Descricao => Projeto?.Descricao ?? "";
        public string Cliente   => Projeto?.Cliente ?? "";
        public string Colecao   => Projeto?.Colecao ?? "";
        /// <summary>
        /// Any Erro replaces the status, even when a Projeto is also set.
        /// </summary>
        public string Status    => Erro != null ? "⚠ sem ficha" : Projeto?.Status ?? "";

        public string Numeracao
        {
            get
            {
                // Both ends are needed; half a range shows nothing.
                if (Projeto?.NumeracaoInicial == null || Projeto.NumeracaoFinal == null) return "";
                // Only a size above 1 is named, so null and 1 both show a plain range.
                int ag = Projeto.AgrupamentoDaNumeracao ?? 1;
                string t = ag > 1 ? $" ({ag} em {ag})" : "";
                return $"{Projeto.NumeracaoInicial} a {Projeto.NumeracaoFinal}{t}";
            }
        }
    }
}
