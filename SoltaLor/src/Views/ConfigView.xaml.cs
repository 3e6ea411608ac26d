/*
 * Config tab, shown by DockerUI only while the license is active; it binds to a ConfigViewModel
 * taken from DockerUI's static service provider.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SoltaLor;
using SoltaLor.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using SoltaLor.Helpers;
using SoltaLor.Services;

namespace SoltaLor.Views
{
    public partial class ConfigView : UserControl
    {
        public ConfigView()
        {
            try
            {
                InitializeComponent();
                // If this lookup fails, the catch shows the error and the tab stays on screen with
                // no DataContext.
                this.DataContext = DockerUI.ServiceProvider.GetRequiredService<ConfigViewModel>();
            }
            catch (Exception ex)
            {
                DialogManager.ShowError($"Erro ao inicializar a aba Config:\n{ex.Message}", "IS Studio");
            }
        }
    }
}
