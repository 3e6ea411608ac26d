namespace BridaRix.Domain.Projetos
{
    /// <summary>
    /// Um projeto que foi para a lixeira, com os carimbos da exclusão e a ficha que ele tinha.
    /// </summary>
    public class ItemDaLixeira
    {
        /// <summary>A pasta do item na lixeira.</summary>
        public string Pasta { get; set; }
        /// <summary>
        /// The name the project had before deletion; it is shown as the model when the ficha has
        /// none.
        /// </summary>
        public string NomeOriginal { get; set; }
        public string ExcluidoEm { get; set; }
        public string ExcluidoPor { get; set; }

        /// <summary>A máquina de onde veio a exclusão.</summary>
        public string Computador { get; set; }

        /// <summary>
        /// May be null when the deleted project had no readable ficha.
        /// </summary>
        public Projeto Projeto { get; set; }

        public string Modelo    => !string.IsNullOrWhiteSpace(Projeto?.Modelo) ? Projeto.Modelo : NomeOriginal;
        public string Descricao => Projeto?.Descricao ?? "";
        public string Cliente   => Projeto?.Cliente ?? "";
        /// <summary>
        /// Joined even when empty, giving " · " with no stamps.
        /// </summary>
        public string Excluido  => $"{ExcluidoEm} · {ExcluidoPor}";
    }
}
