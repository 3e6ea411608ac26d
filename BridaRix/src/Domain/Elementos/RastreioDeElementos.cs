/*
 * Enums for element tracking: where to search, which element kind to match, which action to apply,
 * and what shape was found.
 */
namespace BridaRix.Domain.Elementos
{
    /// <summary>Onde o rastreio procura.</summary>
    public enum EscopoDoRastreio
    {
        Selecao,
        PaginaAtiva,
        Documento
    }

    public enum TipoDeElementoRastreado
    {
        /// <summary>
        /// Qualquer is first, so it is the enum's default value.
        /// </summary>
        Qualquer,
        Circulo,
        Vazador,
        Pino,
        Pique,
        Rasgo
    }

    public enum TipoDeAcaoNosRastreados
    {
        NomearNaPeca,
        RenomearElemento,
        Reclassificar,
        TrocarModelo,
        SeguirOSentido,
        GiroLivre
    }

    public enum FormaGeometrica
    {
        Circulo,
        Rasgo,
        Aberta,
        Outra
    }
}
