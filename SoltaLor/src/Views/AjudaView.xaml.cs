/*
 * Code-behind for the help tab, which DockerUI opens when the "Ajuda" tab is selected; it only
 * builds the XAML content and shows any failure in an error dialog.
 */
using System;
using System.Windows.Controls;
using SoltaLor;
using SoltaLor.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using SoltaLor.Helpers;
using SoltaLor.Services;

namespace SoltaLor.Views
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
                DialogManager.ShowError($"Erro ao inicializar a aba Ajuda:\n{ex.Message}", "IS Studio");
            }
        }
    }
}
