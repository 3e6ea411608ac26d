using System.Collections.Generic;
using System.Linq;

namespace BridaRix.Domain.Dados
{
    /// <summary>Um grupo de pastas e arquivos que o "Zerar" mexe, com o que ele tem hoje.</summary>
    public class AlvoDeZerar
    {
        /// <summary>
        /// Compartilhado marks a target flagged as shared.
        /// </summary>
        public string Nome { get; set; }
        public string Pasta { get; set; }
        public int Arquivos { get; set; }
        public long Bytes { get; set; }
        public bool Compartilhado { get; set; }
    }

    /// <summary>O que a tela de "Administração de dados" mostra antes do "Zerar".</summary>
    public class PrevisaoDeZerar
    {
        public List<Domain.Dados.AlvoDeZerar> Alvos { get; set; } = new List<Domain.Dados.AlvoDeZerar>();
        /// <summary>O que impede o "Zerar".</summary>
        public System.Collections.Generic.List<string> Bloqueios { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Avisos { get; set; } = new System.Collections.Generic.List<string>();
        public string PastaDeBackups { get; set; }
        /// <summary>
        /// Totals are summed over the targets on every read.
        /// </summary>
        public int Arquivos => System.Linq.Enumerable.Sum(Alvos, a => a.Arquivos);
        public long Bytes => System.Linq.Enumerable.Sum(Alvos, a => a.Bytes);
        /// <summary>
        /// Any blocker, or zero files in total, prevents zeroing.
        /// </summary>
        public bool PodeZerar => Bloqueios.Count == 0 && Arquivos > 0;
    }

    /// <summary>
    /// Outcome of a zeroing. When NadaApagado is true, MotivoDeNaoApagar holds the reason.
    /// </summary>
    public class ResultadoDeZerar
    {
        /// <summary>O backup feito antes de apagar.</summary>
        public string Backup { get; set; }
        public long BytesDoBackup { get; set; }
        public int Apagados { get; set; }
        public long BytesApagados { get; set; }
        public int PastasRemovidas { get; set; }
        /// <summary>Arquivos que apareceram depois de o backup sair.</summary>
        public int CriadosDurante { get; set; }
        /// <summary>Se nada foi apagado, e por quê.</summary>
        public bool NadaApagado { get; set; }
        public string MotivoDeNaoApagar { get; set; }
        public System.Collections.Generic.List<string> Falhas { get; set; } = new System.Collections.Generic.List<string>();
    }
}
