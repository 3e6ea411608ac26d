/*
 * Shows the projects in the trash and lets the user restore them, delete one permanently, or empty
 * the whole trash. Every service call runs through Task.Run and is awaited, so the UI thread stays
 * free and the code after each await runs back on it. Each action reloads the list afterwards with
 * Carregar, which also resets the buttons. Batch actions keep going past individual failures,
 * collect them as "code: message" lines, and report them together at the end.
 */
using BridaRix.Application.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TelveLin;

namespace BridaRix
{
    /// <summary>Lixeira de projetos (o usuário esvazia).</summary>
    public partial class FrmLixeiraDeProjetos : Window
    {
        /// <summary>
        /// Checked for null in the constructor, so every handler can use it without a check.
        /// </summary>
        private readonly IProjetosService _projetos;

        /// <summary>Último projeto restaurado.</summary>
        public string UltimoRestaurado { get; private set; }

        public FrmLixeiraDeProjetos(IProjetosService projetos)
        {
            InitializeComponent();
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            _projetos = projetos ?? throw new ArgumentNullException(nameof(projetos));
            // Loading waits for Loaded, so the list and footer controls exist before they are
            // filled.
            Loaded += (s, e) => Carregar();
        }

        private async void Carregar()
        {
            txtRodape.Text = "Carregando...";
            try
            {
                // The listing runs on a worker thread, and the await returns here on the UI
                // thread, so setting ItemsSource and the buttons is done on the right thread.
                IList<Domain.Projetos.ItemDaLixeira> itens = await Task.Run(() => _projetos.ListarLixeira());
                lstLixeira.ItemsSource = itens;
                btnEsvaziar.IsEnabled = itens.Count > 0;
                txtRodape.Text = itens.Count == 0 ? "A lixeira está vazia." : itens.Count + " projeto(s) na lixeira.";
            }
            catch (Exception ex)
            {
                // On failure the previous ItemsSource stays, so the list may still show the last
                // successful load.
                txtRodape.Text = "";
                MessageBox.Show(this, ex.Message, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Runs on both paths, because replacing ItemsSource can change the selection.
            AtualizarBotoes();
        }

        /// <summary>
        /// A copied list, so reloading the list during a loop does not change the items being
        /// processed.
        /// </summary>
        private List<Domain.Projetos.ItemDaLixeira> Selecionados => lstLixeira.SelectedItems.Cast<Domain.Projetos.ItemDaLixeira>().ToList();

        private void lstLixeira_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            AtualizarBotoes();
        }

        private void AtualizarBotoes()
        {
            int n = lstLixeira.SelectedItems.Count;
            btnRestaurar.IsEnabled = n > 0;
            // Permanent deletion needs exactly one item, because the confirmation asks for that
            // item's model code.
            btnApagar.IsEnabled = n == 1;
        }

        private async void btnRestaurar_Click(object sender, RoutedEventArgs e)
        {
            List<Domain.Projetos.ItemDaLixeira> itens = Selecionados;
            if (itens.Count == 0) return;
            var falhas = new List<string>();
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                foreach (Domain.Projetos.ItemDaLixeira item in itens)
                {
                    try
                    {
                        // Restores one item at a time, and a failure only adds to falhas and moves
                        // on to the next item.
                        Domain.Projetos.ProjetoEncontrado r = await Task.Run(() => _projetos.RestaurarDaLixeira(item.Pasta));
                        // Set only on success, so after a batch it holds the folder from the last
                        // restore that worked, and stays unchanged if all of them fail.
                        UltimoRestaurado = r.Pasta;
                    }
                    catch (Exception ex) { falhas.Add(item.Modelo + ": " + ex.Message); }
                }
            }
            finally { Mouse.OverrideCursor = null; }
            Carregar();
            // Example: 5 selected with 2 failures gives ok = 3, so the message says 3 were
            // restored and then lists the two failures.
            int ok = itens.Count - falhas.Count;
            if (falhas.Count > 0)
                MessageBox.Show(this, (ok > 0 ? ok + " projeto(s) restaurado(s).\n\n" : "") + "Não restaurado(s):\n" + string.Join("\n", falhas), "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
            else
                txtRodape.Text = ok + " projeto(s) restaurado(s) - já aparecem na lista de projetos.";
        }

        private async void btnApagar_Click(object sender, RoutedEventArgs e)
        {
            Domain.Projetos.ItemDaLixeira item = Selecionados.FirstOrDefault();
            if (item == null) return;
            string conf = FrmEntradaDeTexto.Mostrar(this, "Apagar definitivamente",
                "Isto APAGA DO DISCO a pasta do projeto \"" + item.Modelo + "\" (desenhos, versões, mapas, cortes, relatórios). Não tem volta.\n\nPara confirmar, digite o código do modelo: " + item.Modelo, "");
            // A null reply ends the handler with nothing deleted.
            if (conf == null) return;
            // Trimmed and case-insensitive, so " abc12 " matches model "ABC12".
            if (!string.Equals(conf.Trim(), item.Modelo, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "O código digitado não confere - nada foi apagado.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                await Task.Run(() => _projetos.ApagarDaLixeira(item.Pasta));
                txtRodape.Text = "\"" + item.Modelo + "\" apagado definitivamente.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally { Mouse.OverrideCursor = null; }
            // Reloads whether or not the deletion failed.
            Carregar();
        }

        private async void btnEsvaziar_Click(object sender, RoutedEventArgs e)
        {
            // Takes everything loaded in the list, not the selection. A null source gives an empty
            // list and returns at once.
            List<Domain.Projetos.ItemDaLixeira> itens = (lstLixeira.ItemsSource as IEnumerable<Domain.Projetos.ItemDaLixeira>)?.ToList() ?? new List<Domain.Projetos.ItemDaLixeira>();
            if (itens.Count == 0) return;
            string conf = FrmEntradaDeTexto.Mostrar(this, "Esvaziar lixeira",
                "Isto APAGA DO DISCO os " + itens.Count + " projeto(s) da lixeira:\n" + string.Join(", ", itens.Take(12).Select(i => i.Modelo)) + (itens.Count > 12 ? ", ..." : "") + "\n\nNão tem volta. Para confirmar, digite APAGAR", "");
            if (conf == null) return;
            // The typed word is checked the same way, so "apagar" also confirms.
            if (!string.Equals(conf.Trim(), "APAGAR", StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(this, "Confirmação não confere - nada foi apagado.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var falhas = new List<string>();
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                foreach (Domain.Projetos.ItemDaLixeira item in itens)
                {
                    try { await Task.Run(() => _projetos.ApagarDaLixeira(item.Pasta)); }
                    catch (Exception ex) { falhas.Add(item.Modelo + ": " + ex.Message); }
                }
            }
            finally { Mouse.OverrideCursor = null; }
            Carregar();
            if (falhas.Count > 0)
                MessageBox.Show(this, "Não apagado(s):\n" + string.Join("\n", falhas.Take(10)), "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
