/*
 * Builds the add-in's dependency container around the running CorelDRAW Application. The
 * AutoMapper configuration is created once and registered as a single IMapper. The Application
 * instance is registered as a singleton and handed to CorelAutomationService through a factory.
 * Domain services, ViewModels and the CorelService facade are then registered as singletons or
 * transients, and the built ServiceProvider is what callers resolve from.
 */
using AutoMapper;
using TelveLin;
using SoltaLor.Helpers;
using SoltaLor.Services;
using SoltaLor.Services.Interfaces;
using SoltaLor.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace SoltaLor.Services;

public static class DependencyInjectionConfig
{
    /// <summary>
    /// corelApp is stored as given and shared by every service that asks for Application.
    /// </summary>
    public static ServiceProvider ConfigureServices(Corel.Interop.VGCore.Application corelApp)
    {
        var services = new ServiceCollection();

        // Configuração do AutoMapper
        var mapperConfig = new MapperConfiguration(cfg =>
        {
            cfg.AddProfile<AutoMapperProfile>();
        });
        // The mapper is created once here and the same instance is given to every consumer.
        IMapper mapper = mapperConfig.CreateMapper();
        services.AddSingleton(mapper);

        // Registro do IJsonHelper
        services.AddSingleton<IJsonHelper, JsonHelper>();

        // Registro do INotificador
        services.AddSingleton<INotificador, NotificadorPadrao>();

        // Registro do CorelDRAW Application
        services.AddSingleton(corelApp);

        // Registro da automação do CorelDRAW
        services.AddSingleton<ICorelAutomationService>(sp =>
            new CorelAutomationService(sp.GetRequiredService<Corel.Interop.VGCore.Application>()));

        // Registro dos serviços
        services.AddSingleton<IClienteService, ClienteService>();
        // Registered as transient, so each resolution creates a new instance, unlike the singleton
        // services around it.
        services.AddTransient<IFornecedorService, FornecedorService>();
        services.AddSingleton<IConfiguracoesDeCustoService, ConfiguracoesDeCustoService>();
        services.AddSingleton<IMaterialService, MaterialService>();
        services.AddSingleton<IMarketplaceService, MarketplaceService>();
        services.AddSingleton<IDespesaFixaService, DespesaFixaService>();
        services.AddSingleton<IEquipamentoService, EquipamentoService>();

        // Registro dos serviços
        services.AddTransient<IBackupService, BackupService>();
        services.AddTransient<IPdfOrcamentoService, PdfOrcamentoService>();
        services.AddTransient<IOrcamentoService, OrcamentoService>();
        services.AddTransient<IInterfaceService, InterfaceService>();
        // CorelService is transient, but its dependencies are singletons, so every instance shares
        // the same Application, notifier and automation service.
        services.AddTransient<ICorelService, CorelService>();

        // Registro dos ViewModels
        services.AddTransient<MateriaPrimaViewModel>();
        services.AddTransient<FornecedorViewModel>();
        services.AddTransient<MarketplaceCatalogoViewModel>();
        services.AddTransient<ConfigViewModel>();
        services.AddTransient<PaletaDeCoresViewModel>();
        services.AddTransient<ConfiguracoesDeCustoViewModel>();
        services.AddTransient<DespesaFixaViewModel>();
        services.AddTransient<EquipamentoViewModel>();
        services.AddTransient<ClienteViewModel>();
        // PrincipalViewModel is the only singleton among the ViewModels; the others are created
        // anew on each resolution.
        services.AddSingleton<PrincipalViewModel>();

        // Registrations are fixed once the provider is built; later changes need a new provider.
        return services.BuildServiceProvider();
    }
}
