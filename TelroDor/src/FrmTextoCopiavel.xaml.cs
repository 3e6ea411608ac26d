/*
 * Window that shows given text under a given title and lets the user copy it. Once loaded, it
 * focuses the text box and selects everything, so the text can be copied by keyboard at once. The
 * copy button puts the text on the clipboard and reports any exception using the window's title as
 * the caption.
 */
using System;
using System.Windows;
using TelveLin;

namespace TelroDor
{
    public partial class FrmTextoCopiavel : Window
    {
        public FrmTextoCopiavel(string titulo, string conteudo)
        {
            InitializeComponent();
            LimitadorDeJanela.PrenderNaAreaDoCorel(this);
            Title = titulo;
            txtConteudo.Text = conteudo;
            Loaded += (sender, e) =>
            {
                txtConteudo.Focus();
                txtConteudo.SelectAll();
            };
        }

        private void btnCopiar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(txtConteudo.Text);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Não consegui copiar pra área de transferência:\n" + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
