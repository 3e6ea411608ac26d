/*
 * Window that shows an error title and its full details, with one button that copies the details
 * and one that closes the window.
 */
using System;
using System.Windows;

namespace SoltaLor.Views
{
    public partial class ErroDetalhadoDialog : Window
    {
        public ErroDetalhadoDialog(string titulo, string detalhes)
        {
            InitializeComponent();
            txtTitulo.Text = titulo;
            txtDetalhes.Text = detalhes;
        }

        private void btnCopiar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The clipboard can be locked by another process, which makes this call throw; the
                // catch ignores that, and the label stays unchanged.
                Clipboard.SetText(txtDetalhes.Text);
                btnCopiar.Content = "Copiado!";
            }
            catch (Exception) { }
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
