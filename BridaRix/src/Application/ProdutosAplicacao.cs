using Corel.Interop.VGCore;
using System.Collections.Generic;

namespace BridaRix.Application
{
    /// <summary>
    /// Um contorno do documento com o nome, o tipo, o modelo e a numeração da peça.
    /// </summary>
    public class ContornoNumerado
    {
        /// <summary>
        /// This holds the Corel shape itself, not a copy.
        /// </summary>
        public Shape Forma { get; set; }
        public string NomePeca { get; set; }
        public string TipoPeca { get; set; }
        public string Modelo { get; set; }
        public int Numeracao { get; set; }
    }

    /// <summary>
    /// Para a exportacao em lote: cada item eh uma forma do arquivo corrente que sera exportada, nao o arquivo inteiro
    /// </summary>
    public class ItemDeExportacao
    {
        /// <summary>A forma, direto - sem busca pelo documento.</summary>
        public Shape Forma { get; set; }

        public string NomeForma { get; set; }

        /// <summary>
        /// Preenchidos conforme a forma tem o registro.
        /// </summary>
        public string Peca { get; set; }
        public string Elemento { get; set; }
        public string Classe { get; set; }
        public string TipoPeca { get; set; }
        public string Modelo { get; set; }
        public string Numeracao { get; set; }
        public string Arquivo { get; set; }
        /// <summary>
        /// This is null when no diameter is recorded. DiametroTexto keeps the text form apart from
        /// it.
        /// </summary>
        public double? Diametro { get; set; }
        public string DiametroTexto { get; set; }
        public string CorCmyk { get; set; }
        public string CorAntesDaClasse { get; set; }

        public string Situacao { get; set; }

        public bool Alerta { get; set; }
    }

    public class PreviaDeExportacao
    {
        public string Escopo { get; set; }
        /// <summary>
        /// This counts the shapes left out of the preview, so they are not listed in Itens.
        /// </summary>
        public int Ignoradas { get; set; }
        public List<ItemDeExportacao> Itens { get; set; } = new List<ItemDeExportacao>();
    }

    /// <summary>
    /// Os arquivos gravados e as falhas de uma exportação.
    /// </summary>
    public class ResultadoExportacao
    {
        public List<ArquivoExportado> Arquivos { get; set; } = new List<ArquivoExportado>();
        public List<string> Falhas { get; set; } = new List<string>();
    }

    public class ArquivoExportado
    {
        public string Caminho { get; set; }
        public int Formas { get; set; }
        public int TextosComoTexto { get; set; }
        public int TextosEmCurvas { get; set; }
        /// <summary>
        /// These counts split the exported text between what stayed as text, what became curves,
        /// and what the copy turned into something else.
        /// </summary>
        public int TextosQueViraramOutraCoisaNaCopia { get; set; }
        public string TextAsCurvesNoFiltro { get; set; }
    }
}
