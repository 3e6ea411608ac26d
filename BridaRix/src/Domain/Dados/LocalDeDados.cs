using System;

namespace BridaRix.Domain.Dados
{
    /// <summary>O que a tela de "Administração de dados" lista.</summary>
    public class LocalDeDados
    {
        /// <summary>Grupo na tela.</summary>
        public GrupoDeDados Grupo { get; set; }
        public string Nome { get; set; }
        public string Descricao { get; set; }
        public string Caminho { get; set; }
        public bool Existe { get; set; }
        public int Arquivos { get; set; }
        public long Bytes { get; set; }
        /// <summary>Quantos itens há dentro, quando a tela mostra.</summary>
        public int? Itens { get; set; }
        /// <summary>Quanto da pasta é de dados, quando a tela mostra.</summary>
        public long? BytesDosDados { get; set; }
        public DateTime? UltimaAlteracao { get; set; }
        /// <summary>Observação sobre o local; vazia quando está tudo certo.</summary>
        public string Observacao { get; set; }

        /// <summary>
        /// When Existe is false, "-" is shown whatever the counts hold.
        /// </summary>
        public string ArquivosTexto => !Existe ? "-" : Arquivos.ToString("N0", PtBr)
            + (Itens.HasValue ? $" ({Itens.Value.ToString("N0", PtBr)} itens)" : "");

        public string TamanhoTexto => !Existe ? "-" : Tamanho(Bytes)
            + (BytesDosDados.HasValue ? $" (dados: {Tamanho(BytesDosDados.Value)})" : "");

        public string AlteradoTexto => !UltimaAlteracao.HasValue ? "-" : UltimaAlteracao.Value.ToString("dd/MM/yyyy HH:mm", PtBr);

        /// <summary>
        /// A non-empty Observacao always replaces the OK / não encontrado text.
        /// </summary>
        public string SituacaoTexto => string.IsNullOrEmpty(Observacao) ? (Existe ? "OK" : "não encontrado") : Observacao;

        /// <summary>8 KB, 1,2 MB — com vírgula decimal, do jeito do Brasil.</summary>
        public static string Tamanho(long bytes)
        {
            if (bytes < 1024) return bytes.ToString("N0", PtBr) + " B";
            // KB has no decimals and MB has one, so 8192 bytes gives "8 KB" and 1258291 bytes
            // gives "1,2 MB".
            if (bytes < 1024L * 1024) return (bytes / 1024.0).ToString("N0", PtBr) + " KB";
            if (bytes < 1024L * 1024 * 1024) return (bytes / (1024.0 * 1024)).ToString("N1", PtBr) + " MB";
            return (bytes / (1024.0 * 1024 * 1024)).ToString("N2", PtBr) + " GB";
        }

        /// <summary>
        /// pt-BR uses a dot for thousands and a comma for decimals in every text this class builds.
        /// </summary>
        private static readonly System.Globalization.CultureInfo PtBr = new System.Globalization.CultureInfo("pt-BR");
    }
}
