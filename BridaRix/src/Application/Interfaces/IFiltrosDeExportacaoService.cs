using BridaRix.Domain;

namespace BridaRix.Application.Interfaces
{
    /// <summary>
    /// Obter and Salvar handle the whole contract, both export filters and name settings together.
    /// A partial model would overwrite the parts it leaves out.
    /// </summary>
    public interface IFiltrosDeExportacaoService
    {
        /// <summary>Retorna o contrato completo: filtros de exportação + configurações de nomes.</summary>
        ConfiguracoesDeExportacaoModel Obter();

        /// <summary>
        /// Saves the full model returned by Obter.
        /// </summary>
        void Salvar(ConfiguracoesDeExportacaoModel config);

        /// <summary>Clona um filtro como template para "Novo" — nome recebe sufixo de cópia.</summary>
        FiltroDeExportacao Clonar(FiltroDeExportacao filtro);

        /// <summary>Gera um filtro vazio com nome informado, usado quando o operador
        /// cria um filtro inteiramente novo (em vez de clonar um existente).</summary>
        FiltroDeExportacao CriarFiltroVazio(string nome);
    }
}
