using System;
using System.Windows;
using System.Windows.Controls;

namespace TelroDor
{
    public partial class SobreView : UserControl
    {
        /// <summary>
        /// Any failure in InitializeComponent is shown to the user instead of thrown, so the tab
        /// still gets created, possibly with no content.
        /// </summary>
        public SobreView()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao inicializar a aba Sobre:\n" + ex.Message, "IS Montagens", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    public class SobreViewModel
    {
        public SobreViewModel() { }
    }
}
