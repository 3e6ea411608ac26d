using System;
using System.IO;

namespace BridaRix.Domain.Projetos
{
    /// <summary>
    /// Um arquivo ou pasta de dentro do projeto, para a ficha mostrar o que ele tem.
    /// </summary>
    public class ItemDoProjeto
    {
        public string Nome { get; set; }
        public string Caminho { get; set; }
        public bool EhPasta { get; set; }
        public long TamanhoBytes { get; set; }
        public DateTime ModificadoEm { get; set; }

        /// <summary>Quem está com o arquivo aberto agora, ou null.</summary>
        public string EmUsoPor { get; set; }

        /// <summary>
        /// Lower-case with the dot, e.g. ".cdr"; folders have none.
        /// </summary>
        public string Extensao => EhPasta ? "" : (Path.GetExtension(Nome ?? "") ?? "").ToLowerInvariant();

        public string TamanhoTexto
        {
            get
            {
                if (EhPasta) return "";
                // 1024 bases. Example: 1536 bytes gives "2 KB", and 1572864 gives "1.5 MB" in the
                // current culture.
                if (TamanhoBytes < 1024) return TamanhoBytes + " B";
                if (TamanhoBytes < 1024 * 1024) return (TamanhoBytes / 1024.0).ToString("0") + " KB";
                return (TamanhoBytes / 1048576.0).ToString("0.0") + " MB";
            }
        }
    }
}
