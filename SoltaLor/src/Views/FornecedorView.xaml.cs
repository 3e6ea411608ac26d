/*
 * Supplier screen: it only builds its XAML and sets no view model itself. If loading fails, an
 * error dialog is shown instead of an exception being thrown.
 */
using System;
using System.Windows.Controls;
using SoltaLor.Helpers;
using SoltaLor.ViewModels;

namespace SoltaLor.Views
{
    public partial class FornecedorView : UserControl
    {
        public FornecedorView()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                DialogManager.ShowError($"Erro ao inicializar a tela de Fornecedores:\n{ex.Message}", "IS Studio");
            }
        }
    }
}
