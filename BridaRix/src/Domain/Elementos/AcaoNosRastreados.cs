/*
 * Describes one batch action on tracked elements, or on the pieces that contain them, and turns it
 * into text: a fixed label per action type and a summary sentence built from element and piece
 * counts. The type alone decides whether the action targets pieces. Only some fields feed the
 * summary: Valor for naming, renaming, reclassifying and model swap, Classe for naming, and
 * AnguloGraus with PodeInverter for the direction action.
 */
namespace BridaRix.Domain.Elementos
{
    /// <summary>Ação em lote sobre os elementos rastreados ou sobre as peças que os contêm.</summary>
    public class AcaoNosRastreados
    {
        public TipoDeAcaoNosRastreados Tipo { get; set; }
        public string Valor { get; set; }
        public string Classe { get; set; }
        public double AnguloGraus { get; set; }
        public bool TodasAsNumeracoes { get; set; }
        /// <summary>
        /// Defaults to true, so a new direction action reads "(aceita invertida)" unless this is
        /// cleared.
        /// </summary>
        public bool PodeInverter { get; set; } = true;

        /// <summary>
        /// True for model swap, follow-direction and free spin; naming, renaming and reclassifying
        /// act on the elements themselves.
        /// </summary>
        public bool SobreAsPecas => Tipo == TipoDeAcaoNosRastreados.TrocarModelo
            || Tipo == TipoDeAcaoNosRastreados.SeguirOSentido
            || Tipo == TipoDeAcaoNosRastreados.GiroLivre;

        public static string NomeDaAcao(TipoDeAcaoNosRastreados t)
        {
            switch (t)
            {
                case TipoDeAcaoNosRastreados.NomearNaPeca: return "Nomear soltos / sem nome (na peça)";
                case TipoDeAcaoNosRastreados.RenomearElemento: return "Renomear elemento";
                case TipoDeAcaoNosRastreados.Reclassificar: return "Reclassificar";
                case TipoDeAcaoNosRastreados.TrocarModelo: return "Trocar modelo da peça";
                case TipoDeAcaoNosRastreados.SeguirOSentido: return "Sentido: seguir o sentido (seta)";
                // The default branch covers GiroLivre and any value not listed above, so both read
                // as free spin.
                default: return "Sentido: giro livre";
            }
        }

        public string Descrever(int elementos, int pecas)
        {
            switch (Tipo)
            {
                case TipoDeAcaoNosRastreados.NomearNaPeca:
                    // Only the element count is used here. The class suffix is left out when
                    // Classe is blank or holds the SemClasse marker.
                    return string.Format("Nomear {0} elemento(s) solto(s) ou sem nome como \"{1}\"", elementos, Valor)
                        + (string.IsNullOrWhiteSpace(Classe) || Classe == CriterioDeRastreio.SemClasse ? "" : " (classe " + Classe + ")")
                        + " na peça cujo contorno os contém";
                case TipoDeAcaoNosRastreados.RenomearElemento:
                    return string.Format("Renomear {0} elemento(s) em {1} peça(s) para \"{2}\"", elementos, pecas, Valor);
                case TipoDeAcaoNosRastreados.Reclassificar:
                    return string.Format("Reclassificar {0} elemento(s) em {1} peça(s) como \"{2}\"", elementos, pecas, Valor);
                case TipoDeAcaoNosRastreados.TrocarModelo:
                    return string.Format("Trocar o modelo de {0} peça(s) para \"{1}\"", pecas, Valor);
                case TipoDeAcaoNosRastreados.SeguirOSentido:
                    // "0.#" prints at most one decimal digit, so 90 shows as "90". The decimal
                    // separator follows the current culture.
                    return string.Format("Pôr o sentido de {0:0.#}° em {1} peça(s)", AnguloGraus, pecas)
                        + (PodeInverter ? " (aceita invertida)" : "");
                default:
                    // Reached for GiroLivre and any other unlisted type.
                    return string.Format("Deixar {0} peça(s) com giro livre no encaixe", pecas);
            }
        }
    }
}
