using System.Collections.Generic;

namespace BridaRix.Application.Interfaces
{
    /// <summary>
    /// Abre/salva o documento .cdr montado para corte (os blueprints das peças
    /// de um nesting), e lê de volta os SingleCutLines desse documento. É o que
    /// torna o documento acessível sem o usuário abrir.
    /// </summary>
    public interface IDocumentosDoCorelService
    {
        /// <summary>Abre o caminho informado no Corel (vira o documento ativo).</summary>
        void AbrirDocumento(string caminho);

        /// <summary>Dados do documento ativo. Se não há documento, CaminhoCompleto vazio.</summary>
        InfoDoDocumentoAtivo ObterDocumentoAtivo();

        /// <summary>Salva o documento ativo onde ele já está.</summary>
        void SalvarDocumentoAtivo();

        /// <summary>Salva o documento ativo em outro caminho (vira-lhe o nome e o destino).</summary>
        void SalvarDocumentoAtivoComo(string caminho);

        /// <summary>Lista os caminhos completos de todos os documentos abertos no Corel.</summary>
        IList<string> ListarDocumentosAbertos();

        /// <summary>
        /// Desseleciona tudo no CorelDRAW. Chamado antes de abrir o catálogo /
        /// nesting — para a seleção anterior não perturbar o que o usuário acha
        /// que está mandando cortar (bug do nesting: ele importava seguindo a
        /// seleção antiga em vez da lista de mapas). docs/07 §7.
        /// </summary>
        void LimparSelecao();

        /// <summary>Fecha sem salvar, por caminho. Só o projeto da mesa/nesting usa — o toolkit não.</summary>
        bool FecharDocumento(string caminho);

        /// <summary>Se um documento com esse caminho está aberto no Corel — null se não dá para saber.</summary>
        bool? EstaAberto(string caminho);
    }
}
