namespace Jellyfin.Plugin.BrileTra;

/// <summary>Decides which Jellyfin users see a game library.</summary>
public static class GameLibraryAccess
{
    /// <summary>A library with no allowed users is open to every user.</summary>
    /// <param name="library">Library.</param>
    /// <param name="userId">Jellyfin user.</param>
    /// <returns>Whether the user may see the library.</returns>
    public static bool Allows(GameLibraryRecord library, Guid userId)
        => library.AllowedUserIds.Count == 0 || library.AllowedUserIds.Contains(userId);
}
