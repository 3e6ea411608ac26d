using System.Collections.Generic;
using BridaRix.Domain;

namespace BridaRix.Application.Interfaces
{
    /// <summary>
    /// Naming settings live under MesaCorteConfig.Nomeacao; the colour, Piques code and number
    /// lookups always use the active scheme, so changing EsquemaId changes what they return.
    /// </summary>
    public interface IConfiguracoesDeNomeacaoService
    {
        /// <summary>
        /// Lê do MesaCorteConfig.Nomeacao. Retorna defaults se a chave não existe
        /// ou se parse falhar.
        /// </summary>
        ConfiguracoesDeNomeacaoModel Obter();

        /// <summary>
        /// Persiste as escolhas em MesaCorteConfig.Nomeacao.EsquemaId/Overrides.
        /// Não escreve em Mestre — esquemas customizados são do usuário.
        /// </summary>
        void Salvar(ConfiguracoesDeNomeacaoModel config);

        /// <summary>Devolve valores padrão para o UI sem reescrever o esquema.</summary>
        ConfiguracoesDeNomeacaoModel ObterValoresPadrao();

        /// <summary>Lê a cor CMYK do esquema ativo dado o número (Pt).</summary>
        string ObterCorCmykPorNumeracao(int numeracao);

        /// <summary>Lê o código Piques dado o número (sempre do esquema ativo).</summary>
        string ObterCodigoPiquesPorNumeracao(int numeracao);

        /// <summary>Lista os valores de Número possíveis no esquema ativo.</summary>
        IEnumerable<int> ObterNumerosDoEsquemaAtivo();
    }
}
