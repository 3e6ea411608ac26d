using System.Collections.Generic;

namespace BridaRix.Domain.Dados
{
    /// <summary>
    /// Outcome of a restore. Gravados and Mantidos are file counts, and both lists start empty.
    /// </summary>
    public class ResultadoDaRestauracao
    {
        public int Gravados { get; set; }
        public int Mantidos { get; set; }
        public System.Collections.Generic.List<string> Falhas { get; set; } = new System.Collections.Generic.List<string>();
        /// <summary>O que a restauração mudou além dos arquivos.</summary>
        public System.Collections.Generic.List<string> Avisos { get; set; } = new System.Collections.Generic.List<string>();
        /// <summary>Cópia de segurança feita pela restauração, quando houver.</summary>
        public string CopiaDeSeguranca { get; set; }
        public bool Cancelado { get; set; }
    }
}
