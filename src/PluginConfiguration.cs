using MediaBrowser.Model.Plugins;

namespace Jellyfin.Plugin.BrileTra;

/// <summary>Settings of the plug-in; the defaults serve every job that needs no supporter link.</summary>
public sealed class PluginConfiguration : BasePluginConfiguration
{
    /// <summary>Gets or sets the address of the TorteVan catalog.</summary>
    public string CatalogUrl { get; set; } = string.Empty;

    /// <summary>Gets or sets a value indicating whether clients may download ROM files.</summary>
    public bool AllowRomDownloads { get; set; } = true;

    /// <summary>Gets or sets a value indicating whether gameplay previews are streamed.</summary>
    public bool EnableGameplayPreviews { get; set; }

    /// <summary>Gets or sets the token of the linked supporter account.</summary>
    public string SupporterAccessToken { get; set; } = string.Empty;

    /// <summary>Gets or sets a value indicating whether ROMs the catalog did not match by name are hashed.</summary>
    public bool HashUnmatchedRoms { get; set; } = true;

    /// <summary>Gets or sets the largest file that is read for fingerprints.</summary>
    public long MaximumHashBytes { get; set; } = 536_870_912;

    /// <summary>Gets or sets a value indicating whether catalog artwork is cached on the server.</summary>
    public bool CacheArtwork { get; set; } = true;

    /// <summary>Gets or sets the largest artwork file that is cached or uploaded.</summary>
    public long MaximumArtworkBytes { get; set; } = 26_214_400;
}
