namespace BridaRix.Domain.Dados
{
    /// <summary>
    /// Agrupamento dos tipos para as telas de escolha em lote.
    /// </summary>
    public enum GrupoDeDados
    {
        /// <summary>
        /// Each data type belongs to one of these groups in the batch selection screens.
        /// </summary>
        ConfiguracoesModelagem,
        ConfiguracoesMontagens,
        Cadastros,
        Projetos,
        Lixeira,
        Producao,
        Diagnostico,
    }
}
