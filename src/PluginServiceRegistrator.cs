/*
 * Registers the plug-in's services as singletons, so one store, one catalog client, one scanner
 * and one scan coordinator serve every request.
 */
using MediaBrowser.Controller;
using MediaBrowser.Controller.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace Jellyfin.Plugin.BrileTra;

/// <summary>Registers the plug-in's services with Jellyfin.</summary>
public sealed class PluginServiceRegistrator : IPluginServiceRegistrator
{
    /// <inheritdoc />
    public void RegisterServices(IServiceCollection serviceCollection, IServerApplicationHost applicationHost)
    {
        serviceCollection.AddSingleton<GameStore>();
        serviceCollection.AddSingleton<TorteVanCatalogClient>();
        // Resolves the interface to the same TorteVanCatalogClient singleton instead of creating a
        // second instance.
        serviceCollection.AddSingleton<IGameMetadataProvider>(services => services.GetRequiredService<TorteVanCatalogClient>());
        serviceCollection.AddSingleton<GameScanner>();
        serviceCollection.AddSingleton<GameScanCoordinator>();
    }
}
