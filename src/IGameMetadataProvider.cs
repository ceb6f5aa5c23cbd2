namespace Jellyfin.Plugin.BrileTra;

/// <summary>A source of console definitions, game metadata and artwork.</summary>
public interface IGameMetadataProvider
{
    /// <summary>Gets the provider's name.</summary>
    string Name { get; }

    /// <summary>Gets the consoles the provider knows.</summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Console definitions.</returns>
    Task<IReadOnlyList<GameSystem>> GetSystemsAsync(CancellationToken cancellationToken);

    /// <summary>Matches files of one console.</summary>
    /// <param name="systemId">Console identifier.</param>
    /// <param name="files">Files to match.</param>
    /// <param name="artworkTypes">Artwork kinds the library wants.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Metadata keyed by each matched file's client ID.</returns>
    Task<IReadOnlyDictionary<string, GameMetadata>> MatchAsync(string systemId, IReadOnlyList<CatalogMatchFile> files, IReadOnlyCollection<string> artworkTypes, CancellationToken cancellationToken);

    /// <summary>Downloads one image to a file.</summary>
    /// <param name="url">Image address.</param>
    /// <param name="destination">File to write.</param>
    /// <param name="maximumBytes">Largest accepted body.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A task that completes when the file is written.</returns>
    Task DownloadArtworkAsync(string url, string destination, long maximumBytes, CancellationToken cancellationToken);
}
