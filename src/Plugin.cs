using MediaBrowser.Common.Configuration;
using MediaBrowser.Common.Plugins;
using MediaBrowser.Model.Serialization;

namespace Jellyfin.Plugin.BrileTra;

/// <summary>The TorteVan Games plug-in; Jellyfin creates it once and it keeps the configuration.</summary>
public sealed class Plugin : BasePlugin<PluginConfiguration>
{
    /// <summary>Initializes the plug-in and makes it the current instance.</summary>
    /// <param name="applicationPaths">Jellyfin's paths.</param>
    /// <param name="xmlSerializer">Jellyfin's XML serializer for the configuration file.</param>
    public Plugin(IApplicationPaths applicationPaths, IXmlSerializer xmlSerializer)
        : base(applicationPaths, xmlSerializer)
    {
        Instance = this;
    }

    /// <summary>Gets the plug-in instance Jellyfin created last.</summary>
    public static Plugin? Instance { get; private set; }

    /// <inheritdoc />
    public override string Name => "TorteVan Games";

    /// <inheritdoc />
    public override Guid Id => Guid.Parse("5f3c2a8e-7b1d-4e6a-9c0f-2d8b4a6e1f37");
}
