/*
 * Keeps the list of custom mark types in memory, shows one row per item in the list box and lets
 * the user capture, rename, remove, draw and save them. Rows are rebuilt from _itens in the same
 * order, so the list box index always points at the matching item. Capture, rename and remove only
 * change that in-memory list. Only btnSalvar_Click hands the list to the service to persist it.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using BridaRix.Application.Interfaces;
using BridaRix.Domain;
using TelveLin;


namespace BridaRix
{
    public partial class FrmMarcasPersonalizadas
    {
        private readonly IPiquesService _piquesService;
        private readonly IMarcaPersonalizadaService _marcaService;
        /// <summary>
        /// Loaded once from Listar(); it is the list that Salvar later receives.
        /// </summary>
        private List<MarcaPersonalizadaPredefinida> _itens;

        public FrmMarcasPersonalizadas(IPiquesService piquesService, IMarcaPersonalizadaService marcaService)
        {
            InitializeComponent();
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);

            _piquesService = piquesService ?? throw new ArgumentNullException(nameof(piquesService));
            _marcaService = marcaService ?? throw new ArgumentNullException(nameof(marcaService));

            _itens = _marcaService.Listar();
            AtualizarListaVisual();
        }

        /// <summary>
        /// A mark named "A" with 5 points shows as "A — 5 pontos".
        /// </summary>
        private static string Formatar(MarcaPersonalizadaPredefinida m) =>
            $"{m.Nome} — {m.Pontos.Count} pontos";

        private void AtualizarListaVisual()
        {
            // The selection is remembered before rebuilding because clearing the items resets it
            // to -1. The handler is detached so that clearing and re-adding rows does not fire
            // SelectionChanged.
            var indiceAnterior = lstMarcas.SelectedIndex;
            lstMarcas.SelectionChanged -= lstMarcas_SelectionChanged;
            lstMarcas.Items.Clear();
            foreach (var item in _itens)
                lstMarcas.Items.Add(Formatar(item));
            lstMarcas.SelectionChanged += lstMarcas_SelectionChanged;

            // The old index is restored only if it is still in range. Example: with 3 items and
            // index 2 removed, Count becomes 2, so nothing is selected. Restoring runs with the
            // handler attached again, so txtNome gets the item's name.
            if (indiceAnterior >= 0 && indiceAnterior < _itens.Count)
                lstMarcas.SelectedIndex = indiceAnterior;
        }

        private void lstMarcas_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected.
            if (lstMarcas.SelectedIndex < 0 || lstMarcas.SelectedIndex >= _itens.Count) return;
            txtNome.Text = _itens[lstMarcas.SelectedIndex].Nome;
        }

        // Grava a selecao atual como um tipo de marca novo na lista.
        private void btnCapturar_Click(object sender, RoutedEventArgs e)
        {
            // The captured item takes its name from this box, so a blank name is refused before
            // any capture is tried.
            if (string.IsNullOrWhiteSpace(txtNome.Text))
            {
                MessageBox.Show("Informe um nome pra esse tipo de marca antes de capturar.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // An InvalidOperationException from capture is shown as a warning with its own
                // message; any other exception is shown as an error. Any name the service sets is
                // replaced by the typed one.
                var nova = _marcaService.CapturarSelecaoAtual();
                nova.Nome = txtNome.Text.Trim();
                _itens.Add(nova);
                AtualizarListaVisual();
                // Selecting the new last row fires SelectionChanged, which writes its name back
                // into txtNome.
                lstMarcas.SelectedIndex = _itens.Count - 1;
                MessageBox.Show("Tipo de marca capturado. Clique em Salvar pra manter depois de fechar a janela.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message, "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao capturar o tipo de marca:\n{ex.Message}",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // So renomeia o item ja selecionado na lista.
        private void btnRenomear_Click(object sender, RoutedEventArgs e)
        {
            if (lstMarcas.SelectedIndex < 0)
            {
                MessageBox.Show("Selecione um tipo de marca na lista antes de renomear.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (string.IsNullOrWhiteSpace(txtNome.Text))
            {
                MessageBox.Show("Informe um nome válido.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The rename is in memory only. The list is rebuilt so the row label shows the new
            // name.
            _itens[lstMarcas.SelectedIndex].Nome = txtNome.Text.Trim();
            AtualizarListaVisual();
        }

        private void btnRemover_Click(object sender, RoutedEventArgs e)
        {
            if (lstMarcas.SelectedIndex < 0)
            {
                MessageBox.Show("Selecione um tipo de marca na lista antes de remover.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The item is removed from memory only; the saved list keeps it until Salvar is
            // called.
            _itens.RemoveAt(lstMarcas.SelectedIndex);
            txtNome.Text = string.Empty;
            AtualizarListaVisual();
        }

        // Desenha o tipo de marca selecionado.
        private void btnAplicar_Click(object sender, RoutedEventArgs e)
        {
            if (lstMarcas.SelectedIndex < 0)
            {
                MessageBox.Show("Selecione um tipo de marca na lista antes de aplicar.",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                var marca = _itens[lstMarcas.SelectedIndex];
                // Each point becomes a two-element array {U, V}, the form DesenharPique takes.
                var pontos = new List<double[]>(marca.Pontos.Count);
                foreach (var p in marca.Pontos)
                    pontos.Add(new[] { p.U, p.V });

                // IsChecked == true makes an unset (null) check box count as false.
                _piquesService.DesenharPique(34, pontos,
                    chkPlatoComoCorcova.IsChecked == true, null, BridaRix.Domain.Geometria.TamanhoDaMarca.Normal);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao aplicar o tipo de marca:\n{ex.Message}",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The whole list is written, including every capture, rename and removal made
                // since the window opened.
                _marcaService.Salvar(_itens);
                MessageBox.Show("Tipos de marca salvos.", "BridaRix", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erro ao salvar os tipos de marca:\n{ex.Message}",
                    "BridaRix", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// There is no save on close, so changes not yet saved are not written.
        /// </summary>
        private void btnFechar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
