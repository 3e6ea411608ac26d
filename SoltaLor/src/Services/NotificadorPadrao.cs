/*
 * Implements INotificador by sending each kind of message to the matching DialogManager dialog:
 * information, warning or error.
 */
using SoltaLor.Helpers;
using SoltaLor.Services.Interfaces;

namespace SoltaLor.Services
{
    public class NotificadorPadrao : INotificador
    {
        /// <summary>
        /// The single-argument forms use a fixed title; only this overload's sibling lets callers
        /// choose one, as the services do with "Sucesso".
        /// </summary>
        public void Mensagem(string mensagem)
        {
            DialogManager.ShowMessage(mensagem, "IS Studio");
        }

        public void Mensagem(string mensagem, string titulo)
        {
            DialogManager.ShowMessage(mensagem, titulo);
        }

        public void Aviso(string mensagem)
        {
            DialogManager.ShowWarning(mensagem, "IS Studio");
        }

        public void Erro(string mensagem)
        {
            DialogManager.ShowError(mensagem, "IS Studio");
        }
    }
}
