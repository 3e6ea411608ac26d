/*
 * Window that shows the diagnostic text it is given and closes when its button is clicked.
 */
using System.Windows;

namespace BridaRix
{
    public partial class FrmDiagnosticoLote : Window
    {
        public FrmDiagnosticoLote(string textoDiagnostico)
        {
            InitializeComponent();
            txtDiagnostico.Text = textoDiagnostico;
        }

        private void btnFechar_Click(object sender, RoutedEventArgs e) => Close();
    }
}
