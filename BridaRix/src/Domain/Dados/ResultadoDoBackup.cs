/*
 * Holds what one backup run reports: the archive written, its file and byte counts, the items left
 * out, and whether it was cancelled.
 */
using System.Collections.Generic;

namespace BridaRix.Domain.Dados
{
    public class ResultadoDoBackup
    {
        /// <summary>O arquivo do backup criado.</summary>
        public string Arquivo { get; set; }
        public int Arquivos { get; set; }
        public long Bytes { get; set; }
        public long BytesDoZip { get; set; }
        public System.Collections.Generic.List<string> Ignorados { get; set; } = new System.Collections.Generic.List<string>();
        public bool Cancelado { get; set; }
    }
}
