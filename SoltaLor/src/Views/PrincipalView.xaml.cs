/*
 * Builds the main screen and binds it to a view model resolved from the application's service
 * provider.
 */
using System;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using SoltaLor;
using SoltaLor.ViewModels;
using SoltaLor.Helpers;

namespace SoltaLor.Views
{
    public partial class PrincipalView : UserControl
    {
        public PrincipalView()
        {
            try
            {
                // If the view model is not registered, GetRequiredService throws; the catch shows
                // that in a dialog and the view gets no view model.
                InitializeComponent();
                // Puxa o ViewModel via Injeção de Dependência
                this.DataContext = DockerUI.ServiceProvider.GetRequiredService<PrincipalViewModel>();
            }
            catch (Exception ex) { DialogManager.ShowError("Erro ao inicializar a tela principal:\n" + ex.Message, "IS Studio"); }
        }
    }
}
