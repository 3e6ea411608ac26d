using BridaRix.Domain;
using BridaRix.Domain.Elementos;
using System.Collections.Generic;
using System.Windows.Media;

namespace BridaRix.Application.Interfaces
{
    /// <summary>
    /// Contract for naming and marking pieces in the open drawing. It also covers direction marks,
    /// renaming, reclassifying and tracking of the marks.
    /// </summary>
    public interface INomeacaoService
    {
        /// <summary>
        /// Reports whether a document is open. Every other member works on the document, so callers
        /// can check this first.
        /// </summary>
        bool HasDoc();

        List<string> ObterModelos();
        List<string> ObterClasses();
        List<string> ObterTiposPeca();
        List<string> ObterElementos();
        /// <summary>
        /// Numberings that can still be given to a piece. Its list is separate from the other Obter
        /// lists, which hold names.
        /// </summary>
        List<int> ObterNumeracoesDisponiveis();

        DadosObjeto ObterInformacoesObjeto();
        bool ValidarObjeto(Corel.Interop.VGCore.Shape objeto);
        int ContarSelecionados();
        /// <summary>
        /// Builds only the name text from element, type, model and numbering. It touches no object,
        /// so callers can preview the name before applying it.
        /// </summary>
        string ConstruirNome(string elemento, string tipoPeca, string modelo, int numeracao);

        /// <summary>
        /// agrupamentoDaNumeracao is optional and null by default, so callers that do not group by
        /// numbering can leave it out.
        /// </summary>
        ResultadoNomeacao NomearObjetoSelecionado(string elemento, string tipoPeca, string classe, string modelo, string versao, int numeracao, bool aplicarCor, int agrupamento, string simetria, AgrupamentoDaPeca agrupamentoDaNumeracao = null);
        /// <summary>
        /// Batch naming takes no version, grouping or symmetry. Only the listed values reach every
        /// selected object.
        /// </summary>
        ResultadoNomeacao NomearEmLote(string elemento, string tipoPeca, string modelo, int numeracao, bool aplicarCor, string classe);
        Dictionary<string, string> ObterClassesDaPeca(string nomePeca);
        FichaDaPeca ObterFichaDaPeca(string nomePeca);
        ResultadoNomeacao DefinirRotacaoNoEncaixe(RotacaoNoEncaixe rotacao);

        /// <summary>
        /// Gives a text that stands for the current selection. Callers can compare two of these to
        /// tell whether the selection changed between steps.
        /// </summary>
        string AssinaturaDaSelecao();
        /// <summary>
        /// novoTipoPeca and novoModelo are null by default, so a call that only updates the record
        /// can omit them.
        /// </summary>
        ResultadoNomeacao AtualizarFichaDasPecas(string classe, string versao, int agrupamento, string simetria, AgrupamentoDaPeca agrupamentoDaNumeracao, string novoTipoPeca = null, string novoModelo = null);

        void AplicarCorPorNumeracao(Corel.Interop.VGCore.Shape objeto, int numeracao);
        /// <summary>
        /// Preview color and CMYK text are both keyed by the numbering, the same input
        /// AplicarCorPorNumeracao uses. This keeps the preview in step with the applied color.
        /// </summary>
        Color ObterCorPreview(int numeracao);
        string ObterCorCmyk(int numeracao);

        ResultadoReconstrucao ReconstruirOrganizacao();

        List<ContornoNumerado> ObterContornosNumerados();

        /// <summary>
        /// Faixas de progressão ativas do documento, nas duas direções, cada uma com os
        /// nomes das suas variantes em ordem.
        /// </summary>
        List<FaixaDeProgressao> ObterFaixasDeProgressaoAtivas();
        /// <summary>
        /// Check and register form a pair keyed by piece name. A name registered here is the one
        /// the check should find.
        /// </summary>
        bool TemMarcaAplicada(string nomePeca);
        void RegistrarMarcaAplicada(string nomePeca);
        ResultadoNomeacao CriarTagNomeGbos(bool emLote);
        ResultadoNomeacao TrocarModeloDasPecas(string modeloAtual, string novoModelo);

        // =====================================================================
        //  NOMEAÇÃO DE SENTIDO
        // =====================================================================

        /// <summary>
        /// Lê o clique do usuário na página, em milímetros.
        /// </summary>
        bool LerCliqueNaPagina(out double xMm, out double yMm);

        /// <summary>
        /// Coloca o sentido nas peças posicionadas em um ponto que o usuário clicou.
        /// </summary>
        ResultadoNomeacao ColocarSentidoNoPonto(double xMm, double yMm, double anguloGraus, bool todasAsNumeracoes, bool podeInverter, double? folgaGraus = null, double? passoGraus = null);

        /// <summary>
        /// Coloca o sentido nas peças posicionadas que já estão selecionadas.
        /// </summary>
        ResultadoNomeacao ColocarSentidoNaSelecao(double anguloGraus, bool todasAsNumeracoes, bool podeInverter, double? folgaGraus = null, double? passoGraus = null);

        /// <summary>
        /// Coloca o giro livre, sem cravar a direção.
        /// </summary>
        ResultadoNomeacao ColocarGiroLivreNoPonto(double xMm, double yMm, bool todasAsNumeracoes);
        /// <summary>
        /// Counterpart of ColocarGiroLivreNoPonto that acts on objects already selected, so no
        /// click on the page is needed.
        /// </summary>
        ResultadoNomeacao ColocarGiroLivreNaSelecao(bool todasAsNumeracoes);

        /// <summary>
        /// O ângulo já marcado entre os objetos selecionados, em graus, ou null quando
        /// ainda não há sentido.
        /// </summary>
        double? AnguloDoSentidoNaSelecao();

        // =====================================================================
        //  RENOMEAÇÃO E RECLASSIFICAÇÃO
        // =====================================================================

        /// <summary>
        /// Diz o que a renomeação vai encontrar e alterar, sem mudar nada no documento.
        /// </summary>
        /// <remarks>
        /// Serve para montar o aviso que confirma a operação, para que o usuário saiba
        /// quantas marcas estarão no escopo antes de aceitar.
        /// </remarks>
        AnaliseDeRenomeacao AnalisarRenomeacao();

        /// <summary>
        /// Troca o nome do elemento das marcas definidas do desenho, mantendo o resto do nome.
        /// </summary>
        ResultadoNomeacao RenomearElementos(string novoElemento, bool todasAsNumeracoes);

        /// <summary>
        /// Confere se um nome serve como elemento antes de aplicar, em lote, a todo o escopo de uma vez.
        /// </summary>
        string ValidarNomeDeElemento(string elemento);

        /// <summary>
        /// Diz o que a reclassificação vai encontrar e alterar, sem mudar nada no documento.
        /// </summary>
        AnaliseDeRenomeacao AnalisarReclassificacao();

        /// <summary>
        /// Troca a classe do elemento das marcas definidas, sem mexer no nome do elemento.
        /// </summary>
        ResultadoNomeacao ReclassificarElementos(string classe, bool todasAsNumeracoes);

        // =====================================================================
        //  CORREÇÃO DE MARCAS
        // =====================================================================

        /// <summary>
        /// Lista as marcas que o filtro escolheu, para a janela mostrar e o usuário conferir.
        /// </summary>
        List<ElementoRastreado> RastrearElementos(CriterioDeRastreio criterio, out List<string> avisos);

        /// <summary>
        /// Deixa escolhidas apenas as marcas da lista dada.
        /// </summary>
        /// <param name="zoom">
        /// Ajusta a leitura às marcas escolhidas depois de selecionar; o avanço com as
        /// setas pede isso, para que cada marca apareça inteira na leitura.
        /// </param>
        /// <param name="aviso">
        /// Fica o motivo quando a seleção não saiu intacta, para o chamador dizer ao
        /// usuário em vez de só registrar no arquivo.
        /// </param>
        int SelecionarElementos(IList<ElementoRastreado> itens, bool zoom, out string aviso);

        /// <summary>
        /// Aplica uma ação nas marcas escolhidas, cada uma na sua peça posicionada, sem mexer
        /// nas demais numerações de uma mesma referência.
        /// </summary>
        ResultadoNomeacao AplicarNosRastreados(IList<ElementoRastreado> itens, AcaoNosRastreados acao);
    }
}
