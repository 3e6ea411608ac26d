namespace BridaRix.Domain.Projetos
{
    /// <summary>
    /// O conteúdo do sinal .emuso: quem está com o arquivo aberto, em qual computador e desde quando.
    /// </summary>
    public class MarcaDeUso
    {
        public string Usuario { get; set; }
        public string Computador { get; set; }

        /// <summary>Hora local de quando o arquivo foi aberto ("yyyy-MM-dd HH:mm:ss").</summary>
        public string Desde { get; set; }

        /// <summary>Ex.: "ana (PC01), desde 2026-03-02 08:15:00".</summary>
        public string Descricao()
        {
            return (Usuario ?? "?") + " (" + (Computador ?? "?") + "), desde " + (Desde ?? "?");
        }
    }
}
