namespace Jellyfin.Plugin.BrileTra;

/// <summary>A new console folder.</summary>
public class AddGameLibraryRequest
{
    public string Name { get; set; } = string.Empty;

    public string SystemId { get; set; } = string.Empty;

    public string Path { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public bool Recursive { get; set; } = true;

    public List<string>? ArtworkTypes { get; set; }

    public string? ChooserArtUrl { get; set; }

    public List<Guid>? AllowedUserIds { get; set; }
}

/// <summary>New settings of an existing console folder.</summary>
public sealed class UpdateGameLibraryRequest : AddGameLibraryRequest
{
}

/// <summary>Administrator overrides of a game's metadata; blank clears one.</summary>
public sealed class UpdateGameRequest
{
    public string? Title { get; set; }

    public string? Summary { get; set; }

    public string? Developer { get; set; }

    public string? Publisher { get; set; }
}

/// <summary>A change of the user's state of a game; null leaves a value as it is.</summary>
public sealed class UpdateGameStateRequest
{
    public bool? Favorite { get; set; }

    public bool? Hidden { get; set; }

    /// <summary>Gets or sets a value indicating whether the game was just played.</summary>
    public bool Played { get; set; }
}

/// <summary>A poll of a supporter device link.</summary>
public sealed class SupporterDevicePollRequest
{
    public string? DeviceSecret { get; set; }
}

/// <summary>A game as TorteVan clients receive it.</summary>
public sealed class ServerGameResponse
{
    public string Id { get; set; } = string.Empty;

    public string SourceId { get; set; } = string.Empty;

    public string LibraryId { get; set; } = string.Empty;

    public string SystemId { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public long FileSize { get; set; }

    public long ModifiedAt { get; set; }

    public GameMetadata? Metadata { get; set; }

    public bool Favorite { get; set; }

    public bool Hidden { get; set; }

    public long LastPlayedAt { get; set; }

    public int PlayCount { get; set; }

    public string? RetroAchievementsHash { get; set; }

    public string RomUrl { get; set; } = string.Empty;
}

/// <summary>A console folder as clients and administrators receive it.</summary>
public sealed class GameLibraryResponse
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string SystemId { get; set; } = string.Empty;

    public bool Enabled { get; set; }

    public bool Recursive { get; set; }

    public List<string> ArtworkTypes { get; set; } = [];

    public string? ChooserArtUrl { get; set; }

    public DateTimeOffset? LastScannedAt { get; set; }

    public string? LastError { get; set; }

    public int GameCount { get; set; }

    public long RomBytes { get; set; }

    public string? Path { get; set; }

    public List<Guid>? AllowedUserIds { get; set; }
}

/// <summary>A server folder.</summary>
public sealed class ServerDirectoryEntry
{
    public string Name { get; set; } = string.Empty;

    public string Path { get; set; } = string.Empty;
}

/// <summary>A server folder's subfolders, or the server's drives.</summary>
public sealed class ServerDirectoryResponse
{
    public string? Path { get; set; }

    public string? ParentPath { get; set; }

    public List<ServerDirectoryEntry> Directories { get; set; } = [];
}

/// <summary>The catalog's answer on the linked supporter account.</summary>
public sealed class SupporterEntitlement
{
    public bool Active { get; set; }
}

/// <summary>The catalog's answer to a new device link: the user enters the code at the address.</summary>
public sealed class SupporterDeviceLinkStart
{
    public string DeviceSecret { get; set; } = string.Empty;

    public string UserCode { get; set; } = string.Empty;

    public string VerificationUrl { get; set; } = string.Empty;

    public int ExpiresInSeconds { get; set; }

    public int IntervalSeconds { get; set; }
}

/// <summary>The catalog's answer to a device link poll.</summary>
public sealed class SupporterDevicePollResponse
{
    public string Status { get; set; } = string.Empty;

    public string? AccessToken { get; set; }
}
