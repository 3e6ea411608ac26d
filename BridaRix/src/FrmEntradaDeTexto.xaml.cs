/*
 * Modal text prompt: Mostrar builds the window, focuses and selects the box, then blocks in
 * ShowDialog until a button handler sets DialogResult, which closes the dialog.
 */
using System.Windows;
using System.Windows.Controls;

namespace BridaRix
{
    /// <summary>
    /// Small reusable text prompt. <see cref="Mostrar"/> returns the typed string
    /// or null when the user cancels.
    /// </summary>
    public partial class FrmEntradaDeTexto : Window
    {
        private FrmEntradaDeTexto(string titulo, string rotulo, string valorInicial)
        {
            InitializeComponent();
            Title = titulo;
            txtRotulo.Text = rotulo;
            // A null initial value becomes an empty box.
            txtValor.Text = valorInicial ?? "";
        }

        public static string Mostrar(Window owner, string titulo, string rotulo, string valorInicial = "")
        {
            var frm = new FrmEntradaDeTexto(titulo, rotulo, valorInicial) { Owner = owner };
            frm.txtValor.Focus();
            // Selecting all lets the first keystroke replace the initial value.
            frm.txtValor.SelectAll();
            // Closing the window any other way leaves DialogResult unset, so ShowDialog does not
            // return true and this also yields null.
            return frm.ShowDialog() == true ? frm.txtValor.Text : null;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btnCancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
