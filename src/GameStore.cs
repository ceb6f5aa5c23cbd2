/*
 * Holds the plug-in's whole game state in memory and writes it to one JSON file after each change,
 * so a restart reloads the last saved state. A single lock object guards the in-memory state.
 * Reads of lists or user states return new collections built under that lock. Each change to the
 * state takes the lock, swaps in a freshly built record (made from a request or from a JSON copy)
 * and saves before releasing the lock. Artwork folders are created on demand, outside the lock.
 */
using System.Text.Json;
using MediaBrowser.Common.Configuration;

namespace Jellyfin.Plugin.BrileTra;

/// <summary>
/// Keeps libraries, games and user states in one JSON file in the plug-in's data folder, and each
/// game's artwork in a folder of its own there. Stored records are never changed in place: a
/// change replaces the record, so readers always hold a consistent copy.
/// </summary>
public sealed class GameStore
{
    /// <summary>
    /// The artwork kinds a library may list. The set compares case-sensitively, so
    /// NormalizeArtworkTypes trims and lowercases first: " Cover", "COVER" and "poster" give just
    /// "cover".
    /// </summary>
    private static readonly HashSet<string> ArtworkKinds = ["cover", "box_back", "backdrop", "logo", "screenshot", "media"];

    /// <summary>
    /// Guards _state. Every method that reads or changes it takes this lock, and Save only runs
    /// while the lock is held.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _dataPath;
    private readonly string _statePath;
    private readonly StoreState _state;

    /// <summary>Initializes the store and loads what an earlier start saved.</summary>
    /// <param name="applicationPaths">Jellyfin's paths.</param>
    public GameStore(IApplicationPaths applicationPaths)
    {
        _dataPath = Path.Combine(applicationPaths.PluginConfigurationsPath, "TorteVanGames");
        Directory.CreateDirectory(_dataPath);
        _statePath = Path.Combine(_dataPath, "games.json");
        // A missing file, or one holding JSON null, starts from an empty state.
        _state = File.Exists(_statePath)
            ? JsonSerializer.Deserialize<StoreState>(File.ReadAllText(_statePath)) ?? new StoreState()
            : new StoreState();
    }

    /// <summary>Keeps only known artwork kinds, lowercased and once each.</summary>
    /// <param name="values">Requested kinds.</param>
    /// <returns>Known kinds.</returns>
    public static IEnumerable<string> NormalizeArtworkTypes(IEnumerable<string> values)
        => values.Select(value => value.Trim().ToLowerInvariant()).Where(ArtworkKinds.Contains).Distinct();

    /// <summary>
    /// Returns the stored instance rather than a copy. Changes belong in UpdateLibrary or the other
    /// store methods, which swap in a new record.
    /// </summary>
    public GameLibraryRecord? Library(string libraryId)
    {
        lock (_gate)
        {
            return _state.Libraries.FirstOrDefault(item => string.Equals(item.Id, libraryId, StringComparison.OrdinalIgnoreCase));
        }
    }

    public IReadOnlyList<GameLibraryRecord> Libraries()
    {
        lock (_gate)
        {
            // Copies the list so callers can enumerate it after the lock is released, while other
            // calls add or replace libraries.
            return _state.Libraries.ToList();
        }
    }

    public IReadOnlyList<GameRecord> Games(string? libraryId = null, string? systemId = null)
    {
        lock (_gate)
        {
            // A null filter matches every game, and both filters compare ignoring case. ToList
            // materializes the result before the lock is released.
            return _state.Games
                .Where(item => libraryId is null || string.Equals(item.LibraryId, libraryId, StringComparison.OrdinalIgnoreCase))
                .Where(item => systemId is null || string.Equals(item.SystemId, systemId, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
    }

    public GameRecord? Game(string gameId)
    {
        lock (_gate)
        {
            return _state.Games.FirstOrDefault(item => string.Equals(item.Id, gameId, StringComparison.OrdinalIgnoreCase));
        }
    }

    public IReadOnlyDictionary<string, GameUserState> UserStates(Guid userId)
    {
        lock (_gate)
        {
            // Copies this user's dictionary so later SetUserState calls do not change what the
            // caller holds. An unknown user gets an empty dictionary.
            return _state.UserStates.TryGetValue(userId, out var states)
                ? new Dictionary<string, GameUserState>(states)
                : new Dictionary<string, GameUserState>();
        }
    }

    /// <summary>Applies a state change; playing a game counts it and stamps the time.</summary>
    public GameUserState SetUserState(Guid userId, string gameId, UpdateGameStateRequest request)
    {
        lock (_gate)
        {
            if (!_state.UserStates.TryGetValue(userId, out var states))
            {
                states = [];
                _state.UserStates[userId] = states;
            }

            // A new record is built instead of editing the previous one, which leaves earlier
            // UserStates results unchanged. Example: previous PlayCount 3 and Favorite true, with
            // a request of Played true and Favorite null, gives PlayCount 4, Favorite true and
            // LastPlayedAt set to now.
            var previous = states.GetValueOrDefault(gameId) ?? new GameUserState();
            var state = new GameUserState
            {
                Favorite = request.Favorite ?? previous.Favorite,
                Hidden = request.Hidden ?? previous.Hidden,
                LastPlayedAt = request.Played ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : previous.LastPlayedAt,
                PlayCount = previous.PlayCount + (request.Played ? 1 : 0)
            };
            states[gameId] = state;
            Save();
            return state;
        }
    }

    public GameLibraryRecord AddLibrary(AddGameLibraryRequest request)
    {
        // The record is built before the lock is taken, since ToLibrary reads only the request.
        var library = ToLibrary(Guid.NewGuid().ToString("N"), request);
        lock (_gate)
        {
            _state.Libraries.Add(library);
            Save();
        }

        return library;
    }

    public GameLibraryRecord UpdateLibrary(string libraryId, AddGameLibraryRequest request)
    {
        lock (_gate)
        {
            var index = _state.Libraries.FindIndex(item => string.Equals(item.Id, libraryId, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                throw new ArgumentException("Game library was not found.", nameof(libraryId));
            }

            var previous = _state.Libraries[index];
            // Keeps the id and copies the scan fields from the old record, because ToLibrary
            // leaves them unset and a settings change is not a scan.
            var library = ToLibrary(previous.Id, request);
            library.LastScannedAt = previous.LastScannedAt;
            library.LastError = previous.LastError;
            _state.Libraries[index] = library;
            Save();
            return library;
        }
    }

    /// <summary>Deletes a library with its games and their artwork.</summary>
    public bool DeleteLibrary(string libraryId)
    {
        lock (_gate)
        {
            if (_state.Libraries.RemoveAll(item => string.Equals(item.Id, libraryId, StringComparison.OrdinalIgnoreCase)) == 0)
            {
                return false;
            }

            // ArtworkDirectory creates the folder first, so Directory.Delete finds a folder even
            // for a game that never had artwork.
            foreach (var game in _state.Games.Where(item => string.Equals(item.LibraryId, libraryId, StringComparison.OrdinalIgnoreCase)))
            {
                Directory.Delete(ArtworkDirectory(game.Id), recursive: true);
            }

            // Games are removed only after the loop, because the loop enumerates _state.Games
            // lazily and removing items during it would break the enumeration.
            _state.Games.RemoveAll(item => string.Equals(item.LibraryId, libraryId, StringComparison.OrdinalIgnoreCase));
            Save();
            return true;
        }
    }

    /// <summary>Applies a change to a copy of the game and stores the copy.</summary>
    /// <returns>The stored copy, or null for an unknown game.</returns>
    public GameRecord? UpdateGame(string gameId, Action<GameRecord> action)
    {
        lock (_gate)
        {
            var index = _state.Games.FindIndex(item => string.Equals(item.Id, gameId, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                return null;
            }

            // The JSON round trip makes a deep copy, so the action never touches the stored record
            // or references readers already hold.
            var game = JsonSerializer.Deserialize<GameRecord>(JsonSerializer.Serialize(_state.Games[index]))!;
            action(game);
            _state.Games[index] = game;
            Save();
            return game;
        }
    }

    /// <summary>Replaces a library's games with a scan's result and records the scan time.</summary>
    public void ReplaceLibraryGames(string libraryId, IReadOnlyCollection<GameRecord> games, DateTimeOffset scannedAt)
    {
        lock (_gate)
        {
            // Every old game of the library is dropped before the scan's games are added, so a
            // game missing from the scan disappears from the store.
            _state.Games.RemoveAll(item => string.Equals(item.LibraryId, libraryId, StringComparison.OrdinalIgnoreCase));
            _state.Games.AddRange(games);
            // UpdateLibraryRecord saves even when the library id is unknown, so the new game list
            // is written in either case.
            UpdateLibraryRecord(libraryId, library =>
            {
                library.LastScannedAt = scannedAt;
                library.LastError = null;
            });
        }
    }

    public void SetLibraryError(string libraryId, string error)
    {
        lock (_gate)
        {
            // UpdateLibraryRecord does the save. LastScannedAt keeps its previous value.
            UpdateLibraryRecord(libraryId, library => library.LastError = error);
        }
    }

    /// <summary>Gets the game's artwork folder, creating it.</summary>
    public string ArtworkDirectory(string gameId)
        => Directory.CreateDirectory(Path.Combine(_dataPath, "artwork", gameId)).FullName;

    /// <summary>
    /// Combines the file name with the game's artwork folder, and creates that folder if needed.
    /// </summary>
    public void DeleteArtworkFile(string gameId, StoredArtwork artwork)
        => File.Delete(Path.Combine(ArtworkDirectory(gameId), artwork.FileName));

    /// <summary>Gets the file of one of the game's artworks, or null when it is unknown or gone.</summary>
    public string? ResolveArtworkPath(GameRecord game, string artworkId)
    {
        var artwork = game.Artwork.FirstOrDefault(item => string.Equals(item.Id, artworkId, StringComparison.OrdinalIgnoreCase));
        // Returns null both for an id that is not among the game's artwork and for a listed file
        // that is missing on disk.
        var path = artwork is null ? null : Path.Combine(ArtworkDirectory(game.Id), artwork.FileName);
        return path is not null && File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Builds a fresh record with LastScannedAt and LastError unset. Text fields are trimmed. A
    /// null AllowedUserIds becomes an empty list, which opens the library to every user, and a
    /// blank chooser address becomes null.
    /// </summary>
    private static GameLibraryRecord ToLibrary(string id, AddGameLibraryRequest request)
        => new()
        {
            Id = id,
            Name = request.Name.Trim(),
            SystemId = request.SystemId.Trim().ToLowerInvariant(),
            Path = Path.GetFullPath(request.Path.Trim()),
            Enabled = request.Enabled,
            Recursive = request.Recursive,
            ArtworkTypes = NormalizeArtworkTypes(request.ArtworkTypes ?? [.. ArtworkKinds]).ToList(),
            ChooserArtUrlOverride = string.IsNullOrWhiteSpace(request.ChooserArtUrl) ? null : request.ChooserArtUrl.Trim(),
            AllowedUserIds = request.AllowedUserIds ?? []
        };

    /// <summary>
    /// Callers must already hold _gate. It edits a JSON copy of the library, swaps the copy in, and
    /// then saves whether or not the id was found.
    /// </summary>
    private void UpdateLibraryRecord(string libraryId, Action<GameLibraryRecord> action)
    {
        var index = _state.Libraries.FindIndex(item => string.Equals(item.Id, libraryId, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            var library = JsonSerializer.Deserialize<GameLibraryRecord>(JsonSerializer.Serialize(_state.Libraries[index]))!;
            action(library);
            _state.Libraries[index] = library;
        }

        Save();
    }

    private void Save()
    {
        // Writes to a side file and then moves it over the real one, so a failed write leaves the
        // previous games.json intact.
        var temporary = _statePath + ".part";
        File.WriteAllText(temporary, JsonSerializer.Serialize(_state));
        File.Move(temporary, _statePath, overwrite: true);
    }

    /// <summary>
    /// The whole persisted shape: its three collections are all that games.json holds.
    /// </summary>
    private sealed class StoreState
    {
        public List<GameLibraryRecord> Libraries { get; set; } = [];

        public List<GameRecord> Games { get; set; } = [];

        /// <summary>
        /// Keyed by Jellyfin user id and then by game id. The inner dictionary uses the default
        /// case-sensitive comparer, unlike the ignore-case lookups of game ids.
        /// </summary>
        public Dictionary<Guid, Dictionary<string, GameUserState>> UserStates { get; set; } = [];
    }
}
