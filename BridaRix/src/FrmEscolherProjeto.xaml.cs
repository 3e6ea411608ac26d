/*
 * Shows a modal list of existing projects, lets the user narrow it by a search text, create a new
 * project, and returns the one picked. Escolher opens the window and blocks in ShowDialog. Once
 * the window loads, Carregar fetches the projects on a background thread and hands them to
 * Filtrar. Filtrar applies the search box text and may preselect an item. Usar stores the
 * selection in _escolhido and closes the dialog, and Escolher then returns that value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TelveLin;
using BridaRix.Application.Interfaces;
using BridaRix.Domain.Projetos;

namespace BridaRix
{
    /// <summary>
    /// Lista os projetos já feitos (pastas existentes) e permite criar um
    /// novo projeto - que já fica selecionado na lista.
    /// </summary>
    public partial class FrmEscolherProjeto : Window
    {
        private readonly IProjetosService _projetos;
        private readonly IDiretorioDeTrabalhoService _diretorio;
        /// <summary>
        /// Full list without the search filter; Filtrar only narrows a copy of it for display.
        /// </summary>
        private IList<ProjetoEncontrado> _todos = new List<ProjetoEncontrado>();
        /// <summary>
        /// Stays null unless Usar finds a selected project.
        /// </summary>
        private ProjetoEncontrado _escolhido;

        private FrmEscolherProjeto(IProjetosService projetos, IDiretorioDeTrabalhoService diretorio, string mensagem)
        {
            InitializeComponent();
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            _projetos = projetos;
            _diretorio = diretorio;
            txtMensagem.Text = mensagem;
            // Loading waits for the Loaded event and passes no folder to preselect.
            Loaded += delegate
            {
                Carregar(null);
            };
        }

        public static ProjetoEncontrado Escolher(Window owner,
            IProjetosService projetos,
            IDiretorioDeTrabalhoService diretorio,
            string mensagem)
        {
            var janela = new FrmEscolherProjeto(projetos, diretorio, mensagem) { Owner = owner };
            janela.ShowDialog();
            // Null when the window was closed without a successful Usar.
            return janela._escolhido;
        }

        private async void Carregar(string pastaParaSelecionar)
        {
            // The list is disabled while loading and re-enabled in finally, even when the service
            // throws and the error is shown in a message box.
            lstProjetos.IsEnabled = false;
            try
            {
                // The service call runs off the UI thread, and the code after the await continues
                // on the UI thread.
                var resultado = await System.Threading.Tasks.Task.Run(() => _projetos.ListarProjetos());
                _todos = resultado
                    .Where(p => p.Projeto != null)
                    .ToList();
                Filtrar(pastaParaSelecionar);
                txtBusca.Focus();
            }
            catch (Exception erro)
            {
                MessageBox.Show(this, erro.Message, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            finally
            {
                lstProjetos.IsEnabled = true;
            }
        }

        private void Filtrar(string pastaParaSelecionar)
        {
            string busca = txtBusca.Text?.Trim() ?? "";
            var encontrados = _todos
                .Where(p => string.IsNullOrEmpty(busca) || Contem(p.Modelo, busca) || Contem(p.Descricao, busca) || Contem(p.Cliente, busca))
                .ToList();
            lstProjetos.ItemsSource = encontrados;

            // The project whose folder matches, ignoring case, wins. Otherwise a lone result is
            // selected: a search leaving exactly one project selects it, while two results select
            // nothing.
            var selecionar = encontrados.FirstOrDefault(p =>
                             string.Equals(p.Pasta, pastaParaSelecionar, StringComparison.OrdinalIgnoreCase))
                          ?? (encontrados.Count == 1 ? encontrados[0] : null);
            if (selecionar != null)
            {
                lstProjetos.SelectedItem = selecionar;
                lstProjetos.ScrollIntoView(selecionar);
            }
        }

        private static bool Contem(string texto, string busca)
        {
            // A null or empty field never matches, and the search is a case-insensitive substring
            // test under the current culture.
            return !string.IsNullOrEmpty(texto) && texto.IndexOf(busca, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        private void txtBusca_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            Filtrar(null);
        }

        private void btnNovoProjeto_Click(object sender, RoutedEventArgs e)
        {
            var projeto = FrmFichaDoProjeto.Criar(this, _projetos, _diretorio, null);
            if (projeto == null)
            {
                return;
            }
            // The search is cleared so the new project is not hidden by an old filter before it is
            // preselected.
            txtBusca.Text = "";
            Carregar(projeto.Pasta);
        }

        private void lstProjetos_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-click acts only on a real item, so it never raises the "select a project"
            // warning.
            if (lstProjetos.SelectedItem is ProjetoEncontrado)
            {
                Usar();
            }
        }

        private void btnUsar_Click(object sender, RoutedEventArgs e)
        {
            Usar();
        }

        private void Usar()
        {
            _escolhido = lstProjetos.SelectedItem as ProjetoEncontrado;
            if (_escolhido == null)
            {
                MessageBox.Show(this, "Selecione um projeto na lista.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }
            // Setting DialogResult closes the modal window.
            DialogResult = true;
        }
    }
}
