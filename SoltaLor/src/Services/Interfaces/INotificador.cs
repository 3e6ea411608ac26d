namespace SoltaLor.Services.Interfaces
{
    /// <summary>
    /// Contract for showing messages to the user, so services do not depend on a particular UI.
    /// </summary>
    public interface INotificador
    {
        /// <summary>
        /// Exibe uma mensagem informativa para o usuário.
        /// </summary>
        /// <param name="mensagem">A mensagem a ser exibida.</param>
        void Mensagem(string mensagem);

        /// <summary>
        /// Exibe uma mensagem informativa para o usuário.
        /// </summary>
        /// <param name="mensagem">A mensagem a ser exibida.</param>
        /// <param name="titulo">O título da janela de mensagem.</param>
        void Mensagem(string mensagem, string titulo);

        /// <summary>
        /// Exibe uma mensagem de aviso para o usuário.
        /// </summary>
        /// <param name="mensagem">A mensagem de aviso a ser exibida.</param>
        void Aviso(string mensagem);
        
        /// <summary>
        /// Exibe uma mensagem de erro para o usuário.
        /// </summary>
        /// <param name="mensagem">A mensagem de erro a ser exibida.</param>
        void Erro(string mensagem);
    }
}
