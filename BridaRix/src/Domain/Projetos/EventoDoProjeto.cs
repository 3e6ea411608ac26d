namespace BridaRix.Domain.Projetos
{
    /// <summary>
    /// Um evento do histórico do projeto: quando, quem, o tipo e o detalhe.
    /// </summary>
    public class EventoDoProjeto
    {
        /// <summary>
        /// Text timestamp, as in Projeto.Agora.
        /// </summary>
        public string Em { get; set; }
        public string Usuario { get; set; }

        /// <summary>Tipo do evento.</summary>
        public string Tipo { get; set; }

        /// <summary>
        /// Free text; De and Para are filled only by events that move or rename something.
        /// </summary>
        public string Detalhe { get; set; }

        /// <summary>Origem do evento, quando há.</summary>
        public string De { get; set; }

        /// <summary>Destino do evento, quando há.</summary>
        public string Para { get; set; }
    }
}
