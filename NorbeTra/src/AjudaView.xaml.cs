/*
 * Hosts the help tab. If InitializeComponent throws, the constructor catches the exception and
 * shows its message in an error box, so the exception is not propagated.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace NorbeTra
{
    public partial class AjudaView : UserControl
    {
        public AjudaView()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Erro ao inicializar a aba Ajuda:\n" + ex.Message,
                    "IS Caixas",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
