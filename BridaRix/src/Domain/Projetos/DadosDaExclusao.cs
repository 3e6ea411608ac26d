namespace BridaRix.Domain.Projetos
{
    /// <summary>
    /// Os carimbos da exclusão: o nome original, quando, por quem e de onde.
    /// </summary>
    public class DadosDaExclusao
    {
        /// <summary>
        /// The stamps written on deletion, matching what ItemDaLixeira reads back.
        /// </summary>
        public string NomeOriginal { get; set; }
        public string ExcluidoEm { get; set; }
        public string ExcluidoPor { get; set; }

        /// <summary>A máquina de onde veio a exclusão.</summary>
        public string Computador { get; set; }
    }
}
