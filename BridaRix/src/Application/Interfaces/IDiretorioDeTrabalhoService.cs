using System;
using BridaRix.Domain.Projetos;

namespace BridaRix.Application.Interfaces
{
    /// <summary>
    /// Working directory settings have a single source, TrabalhoPath. An empty ObterCaminho means
    /// nothing is configured, and callers must treat it that way rather than as a real path.
    /// </summary>
    public interface IDiretorioDeTrabalhoService
    {
        /// <summary>
        /// Caminho UNC configurado. Usa TrabalhoPath (em MesaCorteConfig.Trabalho) como fonte
        /// única — sem fallback para os.save.folder. Retorna string vazia se não há caminho.
        /// </summary>
        string ObterCaminho();

        /// <summary>Persiste em MesaCorteConfig.Trabalho.TrabalhoPath. Cria a pasta-pai se não existir.</summary>
        void DefinirCaminho(string caminho);

        /// <summary>Verifica existência, conectividade e escrita (com fallback WriteFile se Create
        /// for negado para a Pasta de Projetos).</summary>
        SituacaoDoDiretorioDeTrabalho VerificarSituacao();

        /// <summary>
        /// The Projects folder sits under the configured working path, so it depends on
        /// ObterCaminho not being empty.
        /// </summary>
        string ObterPastaDeProjetos();

        /// <summary>Cria a estrutura mínima (Config + Projetos + sem Biblioteca).</summary>
        void InicializarEstrutura();

        /// <summary>Lê (Config/config_compartilhada.json) + carimbo (Config/config_compartilhada.meta.json).
        /// Se ausentes, retorna defaults e DateTime.MinValue. Tolerante à flag de compressão.</summary>
        ConfiguracaoCompartilhadaDeProjetosModel ObterConfiguracaoCompartilhada(out DateTime carimbo);

        /// <summary>Salva com optimistic concurrency (compara CarimboDaLeitura com o campo UpdatedAt
        /// do meta). Retorna o novo carimbo. Comprime se Linguagens > threshold.</summary>
        DateTime SalvarConfiguracaoCompartilhada(ConfiguracaoCompartilhadaDeProjetosModel config,
                                                 DateTime carimboDaLeitura,
                                                 bool forcar);
    }
}
