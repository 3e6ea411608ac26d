/*
 * Hosts the registry screens and gives each embedded sub-view its view model, taken from the
 * static service provider that DockerUI's constructor builds. This view must therefore be created
 * only after a DockerUI has finished initializing; otherwise ServiceProvider is still null and the
 * first lookup throws.
 */
using System;
using System.Windows.Controls;
using SoltaLor.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SoltaLor.Views
{
    public partial class CadastrosView : UserControl
    {
        public CadastrosView()
        {
            try
            {
                InitializeComponent();

                // GetRequiredService throws when a type is not registered. The catch below then
                // reports the error, and every sub-view after the failing one is left without a
                // DataContext.
                viewMateriaPrima.DataContext              = DockerUI.ServiceProvider.GetRequiredService<MateriaPrimaViewModel>();
                viewFornecedor.DataContext                = DockerUI.ServiceProvider.GetRequiredService<FornecedorViewModel>();
                viewMarketplace.DataContext              = DockerUI.ServiceProvider.GetRequiredService<MarketplaceCatalogoViewModel>();
                viewPaletaDeCores.DataContext              = DockerUI.ServiceProvider.GetRequiredService<PaletaDeCoresViewModel>();
                viewConfiguracoesDeCusto.DataContext      = DockerUI.ServiceProvider.GetRequiredService<ConfiguracoesDeCustoViewModel>();
                viewDespesaFixa.DataContext               = DockerUI.ServiceProvider.GetRequiredService<DespesaFixaViewModel>();
                viewEquipamento.DataContext               = DockerUI.ServiceProvider.GetRequiredService<EquipamentoViewModel>();
                viewCliente.DataContext                   = DockerUI.ServiceProvider.GetRequiredService<ClienteViewModel>();
            }
            catch (Exception ex)
            {
                SoltaLor.Helpers.DialogManager.ShowError(
                    $"Erro ao inicializar a Central de Cadastros:\n{ex.Message}", "IS Studio");
            }
        }
    }
}
