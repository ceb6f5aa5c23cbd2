/*
 * Plain data records that GameStore writes to its JSON file and that the catalog and clients
 * exchange, with no logic of their own. A GameLibraryRecord owns GameRecords through their
 * LibraryId. Each GameRecord lists StoredArtwork files kept in its own artwork folder.
 * GameUserState is kept per user and per game, apart from the game record. GameMetadata, with its
 * source, artwork and video records, is the catalog's answer to the CatalogMatchFile entries sent
 * for matching.
 */
namespace Jellyfin.Plugin.BrileTra;

/// <summary>A console folder configured by the administrator.</summary>
public sealed class GameLibraryRecord
{
    /// <summary>
    /// GameStore.AddLibrary generates it as a 32-digit hex GUID without dashes, and UpdateLibrary
    /// keeps it. Every lookup by id compares it ignoring case.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Trimmed and lowercased when GameStore builds the record from a request.
    /// </summary>
    public string SystemId { get; set; } = string.Empty;

    /// <summary>
    /// Stored as a full path, resolved with Path.GetFullPath from the trimmed request value.
    /// </summary>
    public string Path { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public bool Recursive { get; set; } = true;

    /// <summary>
    /// Holds only known artwork kinds, lowercased and each listed once. A request without a list
    /// gets every known kind, while an empty list stays empty.
    /// </summary>
    public List<string> ArtworkTypes { get; set; } = [];

    /// <summary>
    /// Null when the request's address is blank, otherwise the trimmed address.
    /// </summary>
    public string? ChooserArtUrlOverride { get; set; }

    /// <summary>
    /// An empty list opens the library to every user, as GameLibraryAccess.Allows checks.
    /// </summary>
    public List<Guid> AllowedUserIds { get; set; } = [];

    /// <summary>
    /// Set together with clearing LastError when a scan's games replace the library's games.
    /// UpdateLibrary carries both values over from the previous record, because rebuilding from a
    /// request would reset them.
    /// </summary>
    public DateTimeOffset? LastScannedAt { get; set; }

    public string? LastError { get; set; }
}

/// <summary>One ROM file found by a scan.</summary>
public sealed class GameRecord
{
    /// <summary>
    /// Also used as the folder name of the game's artwork under the store's data folder.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Ties the game to its GameLibraryRecord. Deleting or rescanning the library removes every
    /// game with this value, compared ignoring case.
    /// </summary>
    public string LibraryId { get; set; } = string.Empty;

    public string SystemId { get; set; } = string.Empty;

    public string FilePath { get; set; } = string.Empty;

    public string RelativePath { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public long FileSize { get; set; }

    public long ModifiedAt { get; set; }

    public string? Crc32 { get; set; }

    public string? Md5 { get; set; }

    public string? Sha1 { get; set; }

    public string? RetroAchievementsHash { get; set; }

    public long? ContentSize { get; set; }

    public GameMetadata? Metadata { get; set; }

    /// <summary>
    /// Each entry's FileName is relative to this game's artwork folder.
    /// </summary>
    public List<StoredArtwork> Artwork { get; set; } = [];

    public string? TitleOverride { get; set; }

    public string? SummaryOverride { get; set; }

    public string? DeveloperOverride { get; set; }

    public string? PublisherOverride { get; set; }
}

/// <summary>An artwork file kept in a game's artwork folder.</summary>
public sealed class StoredArtwork
{
    /// <summary>
    /// Looked up ignoring case when one artwork of the game is resolved to a file.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    public string Kind { get; set; } = string.Empty;

    /// <summary>
    /// Only a file name. GameStore combines it with the game's artwork folder to find or delete the
    /// file.
    /// </summary>
    public string FileName { get; set; } = string.Empty;

    public int? Width { get; set; }

    public int? Height { get; set; }

    public bool Custom { get; set; }

    public bool Primary { get; set; }

    public string? SourceUrl { get; set; }
}

/// <summary>A user's own state of one game.</summary>
public sealed class GameUserState
{
    public bool Favorite { get; set; }

    public bool Hidden { get; set; }

    /// <summary>
    /// Unix time in UTC milliseconds of the last reported play. Stays zero until the game is first
    /// played.
    /// </summary>
    public long LastPlayedAt { get; set; }

    /// <summary>
    /// Grows by one for each state change that reports a play, and never otherwise.
    /// </summary>
    public int PlayCount { get; set; }
}

/// <summary>A console of the catalog.</summary>
public sealed class GameSystem
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public List<string> Extensions { get; set; } = [];
}

/// <summary>A file sent to the catalog for matching.</summary>
public sealed class CatalogMatchFile
{
    /// <summary>
    /// Keys the catalog's match result dictionary, so each file sent in one match call needs its
    /// own value.
    /// </summary>
    public string ClientId { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public string? Crc32 { get; set; }

    public string? Md5 { get; set; }

    public string? Sha1 { get; set; }

    public long? SizeBytes { get; set; }
}

/// <summary>Metadata of a game, as the catalog sends it and as clients receive it.</summary>
public sealed class GameMetadata
{
    public string Id { get; set; } = string.Empty;

    public string SystemId { get; set; } = string.Empty;

    public string? SystemName { get; set; }

    public string Title { get; set; } = string.Empty;

    public string? SortTitle { get; set; }

    public string? Summary { get; set; }

    public string? Storyline { get; set; }

    public string? ReleaseDate { get; set; }

    public int? ReleaseYear { get; set; }

    public string? Developer { get; set; }

    public string? Publisher { get; set; }

    public List<string> Genres { get; set; } = [];

    public List<string> Themes { get; set; } = [];

    public List<string> Collections { get; set; } = [];

    public List<string> Franchises { get; set; } = [];

    public List<string> GameModes { get; set; } = [];

    public List<string> PlayerPerspectives { get; set; } = [];

    public int? MinPlayers { get; set; }

    public int? MaxPlayers { get; set; }

    public double? CommunityRating { get; set; }

    public double? CriticRating { get; set; }

    public int? RatingCount { get; set; }

    public string? AgeRating { get; set; }

    public List<string> VideoIds { get; set; } = [];

    public string? CoverUrl { get; set; }

    public int? CoverWidth { get; set; }

    public int? CoverHeight { get; set; }

    public string? BackdropUrl { get; set; }

    public string? LogoUrl { get; set; }

    public GameMetadataSource? Source { get; set; }

    public List<GameArtwork> Artwork { get; set; } = [];

    public List<GamePreviewVideo> PreviewVideos { get; set; } = [];

    public string? MatchMethod { get; set; }

    public float? MatchScore { get; set; }
}

/// <summary>Where metadata came from.</summary>
public sealed class GameMetadataSource
{
    public string Name { get; set; } = string.Empty;
}

/// <summary>An image of a game.</summary>
public sealed class GameArtwork
{
    public string Kind { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    public int? Width { get; set; }

    public int? Height { get; set; }
}

/// <summary>A gameplay video of a game.</summary>
public sealed class GamePreviewVideo
{
    public string Id { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    public string? ContentType { get; set; }

    public string? Container { get; set; }

    public string? VideoCodec { get; set; }

    public string? AudioCodec { get; set; }

    public int? Width { get; set; }

    public int? Height { get; set; }

    public double? DurationSeconds { get; set; }

    public long? FileBytes { get; set; }

    public string? Authorization { get; set; }
}
