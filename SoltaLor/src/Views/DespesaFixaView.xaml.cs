/*
 * Fixed-expense screen: it only loads its XAML, and any exception during loading is shown in an
 * error dialog instead of reaching the control that hosts it.
 */
using System;
using System.Windows.Controls;
using SoltaLor.Helpers;
using SoltaLor.ViewModels;

namespace SoltaLor.Views
{
    public partial class DespesaFixaView : UserControl
    {
        public DespesaFixaView()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                DialogManager.ShowError(
                    $"Erro ao inicializar a tela de Despesas Fixas:\n{ex.Message}", "IS Studio");
            }
        }
    }
}
