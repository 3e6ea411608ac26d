using System;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Extensions.DependencyInjection;
using SoltaLor.ViewModels;
using SoltaLor.Views;

namespace SoltaLor.Helpers
{
    /// <summary>
    /// Caixas de mensagem e janelas do addon. The record windows stay on top of CorelDRAW; the one
    /// open last is the "janela de cadastro" that the native colour dialog is given as its owner.
    /// </summary>
    public static class DialogManager
    {
        private static Window _janelaDeCadastro;

        public static void ShowError(string mensagem, string titulo = "IS Studio")
        {
            MessageBox.Show(mensagem, titulo, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void ShowWarning(string mensagem, string titulo = "IS Studio")
        {
            MessageBox.Show(mensagem, titulo, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static void ShowMessage(string mensagem, string titulo = "IS Studio")
        {
            MessageBox.Show(mensagem, titulo, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static MessageBoxResult ShowQuestion(string mensagem, string titulo = "IS Studio")
        {
            return MessageBox.Show(mensagem, titulo, MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        /// <summary>
        /// Shows the full text (usually an exception's ToString) in a window with a copy button.
        /// </summary>
        public static void ShowDetailedError(string titulo, string detalhes)
        {
            var dialogo = new ErroDetalhadoDialog(titulo, detalhes) { Title = "IS Studio", Width = 700, Height = 450 };
            dialogo.ShowDialog();
        }

        /// <summary>
        /// Opens the Central de Cadastros (every record screen in tabs). CadastrosView resolves its
        /// view models from DockerUI.ServiceProvider.
        /// </summary>
        public static void AbrirCentralDeCadastros()
        {
            var dialogo = new CadastroDialog();
            dialogo.SetContent(new CadastrosView());
            AbrirJanelaDeCadastro("Central de Cadastros", dialogo);
        }

        /// <summary>
        /// Opens the raw-material screen alone. Its Fechar button raises RequestClose, which closes
        /// the window.
        /// </summary>
        public static void AbrirGerenciamentoMateriasPrimas()
        {
            var viewModel = DockerUI.ServiceProvider.GetRequiredService<MateriaPrimaViewModel>();
            var view = new MateriaPrimaView { DataContext = viewModel };
            var dialogo = new MateriaPrimaDialog();
            dialogo.SetContent(view);

            Window janela = AbrirJanelaDeCadastro("Matérias-Primas", dialogo);
            Action fechar = () => janela.Close();
            viewModel.RequestClose += fechar;
            janela.Closed += (s, e) => viewModel.RequestClose -= fechar;
        }

        /// <summary>
        /// Turns Topmost off on the record window, so a dialog of the host can come in front of it.
        /// </summary>
        public static void DesativarTopmostTemporariamente()
        {
            if (_janelaDeCadastro != null) _janelaDeCadastro.Topmost = false;
        }

        public static void RestaurarTopmost()
        {
            if (_janelaDeCadastro != null) _janelaDeCadastro.Topmost = true;
        }

        /// <summary>
        /// Window handle of the open record window, or 0 when none is open.
        /// </summary>
        public static int ObterHandleDaJanelaDeCadastro()
        {
            if (_janelaDeCadastro == null) return 0;
            return new WindowInteropHelper(_janelaDeCadastro).Handle.ToInt32();
        }

        private static Window AbrirJanelaDeCadastro(string titulo, object conteudo)
        {
            var janela = new Window
            {
                Title = titulo,
                Content = conteudo,
                Width = 1000,
                Height = 700,
                Topmost = true,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            janela.Closed += (s, e) =>
            {
                if (_janelaDeCadastro == janela) _janelaDeCadastro = null;
            };
            _janelaDeCadastro = janela;
            janela.Show();
            return janela;
        }
    }
}
