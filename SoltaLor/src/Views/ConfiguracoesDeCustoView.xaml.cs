/*
 * Operating cost screen: it only loads its XAML and sets no DataContext of its own, so its
 * bindings depend on one supplied by the view that hosts it.
 */
using System;
using System.Windows.Controls;
using SoltaLor.Helpers;
using SoltaLor.ViewModels;

namespace SoltaLor.Views
{
    public partial class ConfiguracoesDeCustoView : UserControl
    {
        public ConfiguracoesDeCustoView()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                DialogManager.ShowError(
                    $"Erro ao inicializar a tela de Custo Operacional:\n{ex.Message}", "IS Studio");
            }
        }
    }
}
