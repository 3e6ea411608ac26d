/*
 * Color palette screen: it only builds its XAML content. If loading fails, an error dialog is
 * shown, and its view model has to come from the view that hosts it.
 */
using System;
using System.Windows.Controls;
using SoltaLor.Helpers;
using SoltaLor.ViewModels;

namespace SoltaLor.Views
{
    public partial class PaletaDeCoresView : UserControl
    {
        public PaletaDeCoresView()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                DialogManager.ShowError(
                    $"Erro ao inicializar a tela de Paleta de Cores:\n{ex.Message}", "IS Studio");
            }
        }
    }
}
