/*
 * Totals a cleanup scan found: a file count and byte size for temporary files, for diagnostic
 * files and for trash items, plus the names of the trash items.
 */
using System.Collections.Generic;

namespace BridaRix.Domain.Dados
{
    /// <summary>O que a limpeza achou.</summary>
    public class ResumoDaLimpeza
    {
        public int Temporarios { get; set; }
        public long BytesTemporarios { get; set; }
        public int ArquivosDeDiagnostico { get; set; }
        public long BytesDeDiagnostico { get; set; }
        public int ItensDaLixeira { get; set; }
        public long BytesDaLixeira { get; set; }
        public System.Collections.Generic.List<string> NomesDaLixeira { get; set; } = new System.Collections.Generic.List<string>();
    }
}
