/*
 * Loads the About tab's XAML markup when constructed.
 */
using System;
using System.Windows.Controls;
using SoltaLor.ViewModels;
using SoltaLor.Helpers;

namespace SoltaLor.Views
{
    public partial class SobreView : UserControl
    {
        public SobreView()
        {
            // A loading failure is caught and shown in an error dialog instead of propagating.
            try { InitializeComponent(); }
            catch (Exception ex) { DialogManager.ShowError("Erro ao inicializar a aba Sobre:\n" + ex.Message, "IS Studio"); }
        }
    }
}
