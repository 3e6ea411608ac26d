/*
 * Hosts the help tab's XAML; if building its controls throws, the error text is shown in a message
 * box instead of leaving the constructor as an exception.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TelroDor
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
                MessageBox.Show("Erro ao inicializar a aba Ajuda:\n" + ex.Message, "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
