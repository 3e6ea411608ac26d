/*
 * Modal editor for the list of predefined sheet sizes. _itens is a working list loaded once from
 * the service. Add, update and remove change only that list and the ListBox that mirrors it by
 * index; nothing reaches the service until Salvar is clicked. Selecting an entry copies its name,
 * width and height into the text boxes. Those same boxes are the input for adding a new entry or
 * replacing the selected one.
 */
using TelveLin;
using BrineZo.Domain;
using TelroDor.Application.Nesting;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace TelroDor
{
    public partial class FrmTamanhosDeChapa : Window
    {
        private readonly ITamanhoDeChapaPredefinidoService _servico;
        /// <summary>
        /// Each index matches the same index in lstTamanhos, which every handler relies on to map a
        /// selection back to its item.
        /// </summary>
        private List<TamanhoDeChapaPredefinido> _itens;

        public FrmTamanhosDeChapa(ITamanhoDeChapaPredefinidoService servico)
        {
            InitializeComponent();
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            _servico = servico ?? throw new ArgumentNullException(nameof(servico));
            _itens = _servico.Listar();
            AtualizarListaVisual();
        }

        private static string Formatar(TamanhoDeChapaPredefinido t)
        {
            // The format "0.##" drops trailing zeros and rounds to two decimals: 2440 shows as
            // "2440" and 1000.456 as "1000.46".
            return t.Nome + " — " + t.LarguraMm.ToString("0.##", CultureInfo.InvariantCulture) + " x " + t.AlturaMm.ToString("0.##", CultureInfo.InvariantCulture) + " mm";
        }

        private void AtualizarListaVisual()
        {
            // Captured before Clear resets the selection.
            int selecionado = lstTamanhos.SelectedIndex;
            // Detaching the handler keeps Clear and the re-adding from firing it while the ListBox
            // and _itens are out of step.
            lstTamanhos.SelectionChanged -= lstTamanhos_SelectionChanged;
            lstTamanhos.Items.Clear();
            foreach (TamanhoDeChapaPredefinido t in _itens)
            {
                lstTamanhos.Items.Add(Formatar(t));
            }
            lstTamanhos.SelectionChanged += lstTamanhos_SelectionChanged;
            // The handler is attached again before reselecting, so restoring the index refills the
            // text boxes. After a removal, the next item slides into the old index: removing index
            // 1 of 3 reselects index 1 and shows the former third item, while removing index 2 of
            // 3 leaves nothing selected.
            if (selecionado >= 0 && selecionado < _itens.Count)
            {
                lstTamanhos.SelectedIndex = selecionado;
            }
        }

        private static bool LerNumero(string txt, out double valor)
        {
            valor = 0.0;
            if (string.IsNullOrEmpty(txt))
            {
                return false;
            }

            string norm = txt.Replace(",", ".");
            return double.TryParse(norm, NumberStyles.Any, CultureInfo.InvariantCulture, out valor);
        }

        private void lstTamanhos_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the -1 raised when the selection is cleared, and any index that has no
            // matching item.
            if (lstTamanhos.SelectedIndex < 0 || lstTamanhos.SelectedIndex >= _itens.Count)
            {
                return;
            }

            TamanhoDeChapaPredefinido t = _itens[lstTamanhos.SelectedIndex];
            txtNome.Text = t.Nome;
            txtLargura.Text = t.LarguraMm.ToString(CultureInfo.InvariantCulture);
            txtAltura.Text = t.AlturaMm.ToString(CultureInfo.InvariantCulture);
        }

        private bool ValidarCampos(out TamanhoDeChapaPredefinido tamanho)
        {
            tamanho = null;
            // Whitespace-only names are rejected. Names are trimmed below but are not checked for
            // duplicates.
            if (string.IsNullOrWhiteSpace(txtNome.Text))
            {
                MessageBox.Show("Informe um nome pra esse tamanho de chapa.", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            if (!LerNumero(txtLargura.Text, out double largura) || largura <= 0 ||
                !LerNumero(txtAltura.Text, out double altura) || altura <= 0)
            {
                MessageBox.Show("Informe dimensões válidas (maiores que zero).", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            tamanho = new TamanhoDeChapaPredefinido { Nome = txtNome.Text.Trim(), LarguraMm = largura, AlturaMm = altura };
            return true;
        }

        private void btnAdicionar_Click(object sender, RoutedEventArgs e)
        {
            if (!ValidarCampos(out TamanhoDeChapaPredefinido novo))
            {
                return;
            }

            _itens.Add(novo);
            AtualizarListaVisual();
            // Selecting the new last entry fires SelectionChanged, which rewrites the text boxes
            // with the trimmed values just added.
            lstTamanhos.SelectedIndex = _itens.Count - 1;
        }

        private void btnAtualizar_Click(object sender, RoutedEventArgs e)
        {
            if (lstTamanhos.SelectedIndex < 0)
            {
                MessageBox.Show("Selecione um item na lista antes de atualizar.", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ValidarCampos(out TamanhoDeChapaPredefinido novo))
            {
                return;
            }

            // The selected item is replaced by a new object rather than changed in place; the
            // refresh then reselects the same index.
            _itens[lstTamanhos.SelectedIndex] = novo;
            AtualizarListaVisual();
        }

        private void btnRemover_Click(object sender, RoutedEventArgs e)
        {
            if (lstTamanhos.SelectedIndex < 0)
            {
                MessageBox.Show("Selecione um item na lista antes de remover.", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _itens.RemoveAt(lstTamanhos.SelectedIndex);
            // The fields are cleared first; the refresh below refills them if another item takes
            // over the removed index.
            txtNome.Text = string.Empty;
            txtLargura.Text = string.Empty;
            txtAltura.Text = string.Empty;
            AtualizarListaVisual();
        }

        private void btnSalvar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Sends the whole working list, including every edit made since the window opened.
                // On failure the list stays in memory, so saving can be retried.
                _servico.Salvar(_itens);
                MessageBox.Show("Tamanhos de chapa salvos.", "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao salvar os tamanhos de chapa:\n" + ex.Message, "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
