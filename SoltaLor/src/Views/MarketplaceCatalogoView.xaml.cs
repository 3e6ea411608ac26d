/*
 * Marketplace catalog screen: it only loads its XAML, leaves its DataContext to the view that
 * hosts it, and turns any loading exception into an error dialog.
 */
using System;
using System.Windows.Controls;
using SoltaLor.Helpers;
using SoltaLor.ViewModels;

namespace SoltaLor.Views
{
    public partial class MarketplaceCatalogoView : UserControl
    {
        public MarketplaceCatalogoView()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                DialogManager.ShowError($"Erro ao inicializar a tela de Marketplaces:\n{ex.Message}", "IS Studio");
            }
        }
    }
}
