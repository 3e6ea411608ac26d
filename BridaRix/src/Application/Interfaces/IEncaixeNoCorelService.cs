using System;
using System.Collections.Generic;
using BrineZo.Domain;
using BridaRix.Domain;
using BridaRix.Domain.Consumo;
using BridaRix.Domain.Geometria;

namespace BridaRix.Application.Interfaces
{
    /// <summary>
    /// Lê do CorelDRAW os contornos (com as marcações de piques) do que está
    /// selecionado, ou aplica posições de volta — traduzindo entre a geometria
    /// do nesting e os shapes do CorelDRAW. A única peça que sabe das duas.
    /// </summary>
    public interface IEncaixeNoCorelService
    {
        /// <summary>Contornos das formas selecionadas + o que do registro casa com cada nome no arquivo.</summary>
        ResultadoExtracao ExtrairSelecao(double toleranciaSimplificacaoMm);

        /// <summary>
        /// Reposiciona as formas selecionadas conforme o layout, distribuídas nas
        /// páginas da faixa onde couberam (page-major e serpentina: página 1
        /// cheia, depois a 2, e assim por diante). Nunca quebra uma peça no meio.
        /// </summary>
        ResultadoAplicacao Aplicar(IReadOnlyList<PosicionamentoDePeca> posicionamentos, RetanguloChapa faixa);

        /// <summary>Peças para o encaixe lidas do documento ativo, pelo nome de cada uma.</summary>
        Dictionary<string, PecaParaEncaixe> ExtrairPecasPorNome(IEnumerable<string> nomesDasPecas, double toleranciaSimplificacaoMm, List<string> avisos);

        /// <summary>
        /// Cria, num documento CorelDRAW atualmente em memória, uma página para cada `PaginaDeCorte`
        /// (mesma página física reposta com a maquina do mapa e seu blueprint na mesa do mapa). O operador
        /// revê as páginas que sobraram/desapareceram/mudaram de máquina, decide, e faz o salvamento depois
        /// via <see cref="SalvarDocumentoDeCorte"/>. Nome do documento fica "Corte — {nome do projeto}".
        ///
        /// As quantidades finais (acumulada de ciclos + restante da página atual), o descarte (página cheia
        /// que não entrou num mapa e foi pro descarte) e a remoção do mapa da produção já vêm calculados
        /// pelo service (<c>OperarMapasService</c>) — aqui virou só "montar o documento". Ver
        /// <c>docs/07 §13</c> (Operar Mapas) e a refatoração subsequente.
        /// </summary>
        ResultadoAplicacao CriarDocumentoDeCorte(IList<PaginaDeCorte> paginas, RegistroDeDiagnostico registro = null);

        /// <summary>Quantidade de páginas do documento de corte ativo agora.</summary>
        int PaginasDoDocumentoDeCorte();

        /// <summary>Ativa a página `indice` do documento de corte para o operador revê-la.</summary>
        void AtivarPaginaDoDocumentoDeCorte(int indice);

        /// <summary>
        /// Lê, do documento aberto no Corel, o encaixe que o operador fez à mão para cortar: cada peça desses
        /// que bate com um pedido recebe a geometria do que se leu dos shapes — o que a peça É, não onde calhou
        /// de estar, com os piques na classificação do painel — e os pedidos que o documento não traz a lista,
        /// que nasce do que se achou. O filtro de serigrafia da exportação não vale aqui: o que se lê é o
        /// encaixe que se vai corrigir.
        /// EFEITO COLATERAL: troca a página ativa do documento de corte no CorelDRAW para a 1ª que traga peça.
        /// </summary>
        Dictionary<string, GeometriaDaPeca> LerGeometriaParaCorte(
            IEnumerable<string> nomesDasPecas,
            Func<IList<Corel.Interop.VGCore.Shape>, IList<ItemDeExportacao>> classificar,
            double toleranciaMm,
            List<string> avisos,
            RegistroDeDiagnostico registro = null);

        /// <summary>
        /// Saves the cut document assembled by CriarDocumentoDeCorte. The operator reviews the
        /// pages first, so this is a separate step from creating them.
        /// </summary>
        void SalvarDocumentoDeCorte(string caminho);

        /// <summary>
        /// Abre um documento .CDR no Corel pra operador-equipe revisar (mapas publicados).
        /// Retorna o número de páginas — o documento é multi-página (cada página = um mapa),
        /// então o caller pode pré-carregar essas páginas pra navegação rápida (docs/07 mesa §4.2).
        /// </summary>
        int AbrirDocumentoDeCorte(string caminho);

        /// <summary>
        /// Nomes das páginas do documento atualmente em memória no Corel, na ordem (um por página).
        /// Usado após reabrir o projeto pra restaurar os bindings PáginaXX → mapa — o Corel preserva o
        /// Content.Name no XML do CDR, então as páginas voltam nomeadas como foram salvas. Mesmo
        /// padrão de docs/07 mesa §4.2.
        /// </summary>
        IList<string> NomesDasPaginasDoDocumentoDeCorte();

        /// <summary>
        /// Publica o RELATÓRIO de conferência da MESA, em PDF, junto do documento de corte (CDR).
        /// Recebe uma lista de páginas, cada uma como uma lista de linhas de texto — sem assumir
        /// o formato do relatório; a impressão também é só mais texto (docs/07 §16). Mesmo ciclo do
        /// "exportar o documento → importar o PDF como página → remover a página original" já usado
        /// para o blueprint do mapa. Causa com DiagnosticoException.
        /// </summary>
        void PublicarRelatorioPdf(IList<List<string>> paginas, string caminhoPdf);
    }
}
