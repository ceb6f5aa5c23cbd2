/*
 * Scans a library folder for files whose extensions the provider lists for the library's console
 * and builds one GameRecord per file. It then matches the records through the provider in batches
 * of 100. Depending on configuration, it fingerprints some files and resubmits them so that hash
 * matches can replace earlier results. Finally it caches artwork for matched records and replaces
 * the library's stored games with the new list. ScanAsync drives these phases in order and mutates
 * the same record objects throughout, while the matches dictionary, keyed by record Id, carries
 * results between phases.
 */
using System.Globalization;
using System.IO.Hashing;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SharpCompress.Archives;
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BrileTra;

/// <summary>Scans configured folders and matches discovered ROMs through the selected provider.</summary>
public sealed class GameScanner
{
    /// <summary>
    /// Maximum downloads per normalized artwork kind; any kind missing here falls back to one image
    /// through GetValueOrDefault in CacheArtworkAsync.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> ArtworkLimits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        ["cover"] = 1,
        ["box_back"] = 1,
        ["backdrop"] = 3,
        ["logo"] = 1,
        ["screenshot"] = 3,
        ["media"] = 1
    };

    private readonly GameStore _store;
    private readonly IGameMetadataProvider _provider;
    private readonly ILogger<GameScanner> _logger;

    /// <summary>Initializes a scanner.</summary>
    /// <param name="store">Game store.</param>
    /// <param name="provider">Metadata provider.</param>
    /// <param name="logger">Logger.</param>
    public GameScanner(GameStore store, IGameMetadataProvider provider, ILogger<GameScanner> logger)
    {
        _store = store;
        _provider = provider;
        _logger = logger;
    }

    /// <summary>Scans one console folder.</summary>
    /// <param name="libraryId">Library identifier.</param>
    /// <param name="progress">Progress reporter.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Scan result.</returns>
    public async Task<ScanResult> ScanAsync(string libraryId, IProgress<ScanProgress>? progress, CancellationToken cancellationToken)
    {
        // Both the library and its folder are checked before the provider is contacted, so a
        // missing folder fails the scan without any network call.
        var library = _store.Library(libraryId) ?? throw new KeyNotFoundException("Game library was not found.");
        if (!Directory.Exists(library.Path))
        {
            throw new DirectoryNotFoundException($"The game library folder does not exist: {library.Path}");
        }

        progress?.Report(new ScanProgress(0, 0, 0, "Loading console definitions"));
        var systems = await _provider.GetSystemsAsync(cancellationToken).ConfigureAwait(false);
        var system = systems.FirstOrDefault(value => string.Equals(value.Id, library.SystemId, StringComparison.OrdinalIgnoreCase))
                     ?? throw new InvalidOperationException($"The scraper does not recognize console '{library.SystemId}'.");
        // Extensions are stored without the dot, so ".NES" becomes "nes"; empty entries are
        // dropped, and an empty set aborts the scan because no file could match.
        var extensions = system.Extensions.Select(value => value.TrimStart('.').ToLowerInvariant()).Where(value => value.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (extensions.Count == 0)
        {
            throw new InvalidOperationException($"{system.Name} does not have any configured ROM extensions.");
        }

        progress?.Report(new ScanProgress(0, 0, 0, "Reading game folder"));
        // Path.GetExtension returns ".NES" for "Game.NES", which trims to "NES" and matches
        // case-insensitively; a file with no extension yields "", which is never in the set.
        // Sorting makes record order independent of enumeration order.
        var paths = EnumerateFilesSafely(library.Path, library.Recursive)
            .Where(path => extensions.Contains(Path.GetExtension(path).TrimStart('.')))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Existing records are keyed case-insensitively, matching the path comparison used for
        // IDs. Metadata, artwork and user overrides carry over to the rebuilt record; hashes carry
        // over only while the file's size and modification time are unchanged, so unchanged files
        // are not re-fingerprinted.
        var existing = _store.Games(library.Id).ToDictionary(item => item.RelativePath, StringComparer.OrdinalIgnoreCase);
        var records = new List<GameRecord>(paths.Count);
        for (var index = 0; index < paths.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = paths[index];
            // The relative path always uses forward slashes, so "sub\Game.nes" on Windows becomes
            // "sub/Game.nes"; this is the key used for the existing lookup and the stable Id.
            var relative = Path.GetRelativePath(library.Path, path).Replace(Path.DirectorySeparatorChar, '/');
            var info = new FileInfo(path);
            // Millisecond Unix time is compared with the stored ModifiedAt, so any timestamp
            // change discards the carried-over hashes.
            var modifiedAt = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds();
            existing.TryGetValue(relative, out var previous);
            // Reuse needs both an equal size and an equal timestamp; a new file, or a file changed
            // in either value, starts with null hashes and ContentSize.
            var hashes = previous is not null && previous.FileSize == info.Length && previous.ModifiedAt == modifiedAt ? previous : null;
            records.Add(new GameRecord
            {
                Id = StableGameId(library.Id, relative),
                LibraryId = library.Id,
                SystemId = library.SystemId,
                FilePath = info.FullName,
                RelativePath = relative,
                FileName = info.Name,
                FileSize = info.Length,
                ModifiedAt = modifiedAt,
                Crc32 = hashes?.Crc32,
                Md5 = hashes?.Md5,
                Sha1 = hashes?.Sha1,
                RetroAchievementsHash = hashes?.RetroAchievementsHash,
                ContentSize = hashes?.ContentSize,
                Metadata = previous?.Metadata,
                Artwork = previous?.Artwork ?? [],
                TitleOverride = previous?.TitleOverride,
                SummaryOverride = previous?.SummaryOverride,
                DeveloperOverride = previous?.DeveloperOverride,
                PublisherOverride = previous?.PublisherOverride
            });
            // The second argument stays zero here because no matching has happened yet.
            progress?.Report(new ScanProgress(index + 1, 0, paths.Count, "Reading game folder"));
        }

        progress?.Report(new ScanProgress(records.Count, 0, records.Count, "Matching games"));
        var matches = new Dictionary<string, GameMetadata>(StringComparer.OrdinalIgnoreCase);
        // Files are sent in batches of 100, so 250 records make three provider calls with 100, 100
        // and 50 files.
        foreach (var chunk in records.Chunk(100))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Result keys are stored as-is and later looked up by record Id, which ToCatalogFile
            // sends as ClientId.
            var results = await _provider.MatchAsync(library.SystemId, chunk.Select(ToCatalogFile).ToList(), library.ArtworkTypes, cancellationToken).ConfigureAwait(false);
            foreach (var pair in results)
            {
                matches[pair.Key] = pair.Value;
            }

            progress?.Report(new ScanProgress(records.Count, matches.Count, records.Count, "Matching games"));
        }

        // A default configuration is used when no plugin instance exists, so the scan still runs
        // with default settings.
        var configuration = Plugin.Instance?.Configuration ?? new PluginConfiguration();
        // This flag is true when any record lacks a RetroAchievements hash on a console and
        // extension that the hashing supports, and it alone is enough to enter the fingerprinting
        // phase.
        var hashAllSupported = records.Any(record => record.RetroAchievementsHash == null && RetroAchievementsHashing.Supports(library.SystemId, Path.GetExtension(record.FileName)));
        if (configuration.HashUnmatchedRoms || hashAllSupported)
        {
            // Without exact hash support, files later matched by fuzzy title remain uncertain and are fingerprinted. Supported hardware needs
            // RetroAchievements fingerprints for every ROM because source release hashes do not expose that console-specific digest.
            var unmatched = records
                .Where(record => record.RetroAchievementsHash == null && RetroAchievementsHashing.Supports(library.SystemId, Path.GetExtension(record.FileName))
                                 || configuration.HashUnmatchedRoms && (!matches.TryGetValue(record.Id, out var match) || string.Equals(match.MatchMethod, "fuzzy-title", StringComparison.OrdinalIgnoreCase) && match.MatchScore.GetValueOrDefault() < 0.92F))
                .ToList();
            var fingerprinted = new List<GameRecord>();
            for (var index = 0; index < unmatched.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var record = unmatched[index];
                bool isRetroSupported = record.RetroAchievementsHash == null && RetroAchievementsHashing.Supports(library.SystemId, Path.GetExtension(record.FileName));
                // Files above MaximumHashBytes are never read. Files whose SHA-1 and ContentSize
                // were carried over are skipped unless a RetroAchievements hash is still needed.
                if (record.FileSize <= configuration.MaximumHashBytes && (record.Sha1 == null || record.ContentSize == null || isRetroSupported))
                {
                    var fingerprint = await FingerprintAsync(record.FilePath, extensions, cancellationToken, library.SystemId).ConfigureAwait(false);
                    // A null fingerprint, such as an archive without a usable entry, leaves the
                    // record's existing hash fields unchanged.
                    if (fingerprint is not null)
                    {
                        record.Crc32 = fingerprint.Crc32;
                        record.Md5 = fingerprint.Md5;
                        record.Sha1 = fingerprint.Sha1;
                        record.RetroAchievementsHash = fingerprint.RetroAchievementsHash;
                        record.ContentSize = fingerprint.SizeBytes;
                    }
                }

                // Only records with a SHA-1, carried over or new, are resubmitted, and only when
                // HashUnmatchedRoms is on; records fingerprinted solely for the RetroAchievements
                // hash are not rematched.
                if (configuration.HashUnmatchedRoms && record.Sha1 is not null)
                {
                    fingerprinted.Add(record);
                }

                progress?.Report(new ScanProgress(records.Count, matches.Count, records.Count, $"Fingerprinting unmatched games {index + 1} of {unmatched.Count}"));
            }

            foreach (var chunk in fingerprinted.Chunk(100))
            {
                var results = await _provider.MatchAsync(library.SystemId, chunk.Select(ToCatalogFile).ToList(), library.ArtworkTypes, cancellationToken).ConfigureAwait(false);
                // Only results whose method is "hash" overwrite the first pass, so a repeated
                // fuzzy result cannot replace an existing match.
                foreach (var pair in results.Where(pair => string.Equals(pair.Value.MatchMethod, "hash", StringComparison.OrdinalIgnoreCase)))
                {
                    matches[pair.Key] = pair.Value;
                }
            }
        }

        // Records without a match in this scan keep the metadata and artwork copied from their
        // previous record, and no artwork is downloaded for them.
        for (var index = 0; index < records.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var record = records[index];
            if (matches.TryGetValue(record.Id, out var metadata))
            {
                record.Metadata = metadata;
                record.Artwork = await CacheArtworkAsync(record, metadata, library.ArtworkTypes, configuration, cancellationToken).ConfigureAwait(false);
            }

            progress?.Report(new ScanProgress(records.Count, matches.Count, records.Count, $"Caching artwork {index + 1} of {records.Count}"));
        }

        var now = DateTimeOffset.UtcNow;
        // The full list replaces the library's stored games, so records for files no longer found
        // are not carried forward.
        _store.ReplaceLibraryGames(library.Id, records, now);
        // The matched count includes records whose metadata was only carried over from an earlier
        // scan.
        return new ScanResult(records.Count, records.Count(item => item.Metadata is not null));
    }

    /// <summary>Creates a deterministic non-reversible identifier for a stored game.</summary>
    /// <param name="libraryId">Library identifier.</param>
    /// <param name="relativePath">Path relative to the library root.</param>
    /// <returns>Lower-case hexadecimal identifier.</returns>
    public static string StableGameId(string libraryId, string relativePath)
    {
        // Normalizing slashes and case gives "Sub\Game.NES" and "sub/game.nes" the same Id. The
        // "\0" separator keeps library and path boundaries distinct, and the first 16 bytes of the
        // SHA-256 become 32 hex characters.
        var normalized = relativePath.Replace('\\', '/').ToLowerInvariant();
        var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(libraryId + "\0" + normalized));
        return Convert.ToHexString(bytes.AsSpan(0, 16)).ToLowerInvariant();
    }

    /// <summary>Removes common region and revision markers without making any server request.</summary>
    /// <param name="fileName">ROM file name.</param>
    /// <returns>Best-effort display title.</returns>
    public static string DisplayTitle(string fileName)
    {
        var value = Path.GetFileNameWithoutExtension(fileName);
        // For "Super Game (USA) [!].sfc", this step gives "Super Game  [!]", the bracket step
        // gives "Super Game  ", and whitespace collapsing yields "Super Game".
        value = Regex.Replace(value, @"\s*\([^)]*\)", " ");
        value = Regex.Replace(value, @"\s*\[[^]]*]", " ");
        value = Regex.Replace(value, @"\s+", " ").Trim();
        // If stripping removes everything, as with "(Demo).nes", the raw name without extension
        // ("(Demo)") is returned.
        return value.Length == 0 ? Path.GetFileNameWithoutExtension(fileName) : value;
    }

    /// <summary>
    /// Returns the record's new artwork list. Custom entries are kept only while their file still
    /// exists, and scraped entries are rebuilt from the metadata, with replaced files removed from
    /// disk.
    /// </summary>
    private async Task<List<StoredArtwork>> CacheArtworkAsync(GameRecord record, GameMetadata metadata, IReadOnlyCollection<string> selectedTypes, PluginConfiguration configuration, CancellationToken cancellationToken)
    {
        var custom = record.Artwork.Where(item => item.Custom).Where(item => File.Exists(Path.Combine(_store.ArtworkDirectory(record.Id), item.FileName))).ToList();
        var oldScraped = record.Artwork.Where(item => !item.Custom).ToList();
        // With caching turned off, every previously scraped file is deleted and only the surviving
        // custom artwork is returned.
        if (!configuration.CacheArtwork)
        {
            foreach (var artwork in oldScraped)
            {
                _store.DeleteArtworkFile(record.Id, artwork);
            }

            return custom;
        }

        var selected = GameStore.NormalizeArtworkTypes(selectedTypes).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The metadata's artwork list is extended with its primary cover, backdrop and logo URLs,
        // unless the same URL is already present.
        var candidates = new List<GameArtwork>(metadata.Artwork);
        AddPrimaryCandidate(candidates, "cover", metadata.CoverUrl);
        AddPrimaryCandidate(candidates, "backdrop", metadata.BackdropUrl);
        AddPrimaryCandidate(candidates, "logo", metadata.LogoUrl);
        // Candidates are kept only if their normalized kind is selected, and duplicate URLs
        // compared case-insensitively keep their first occurrence.
        candidates = candidates
            .Where(item => selected.Contains(NormalizeArtworkKind(item.Kind)))
            .GroupBy(item => item.Url, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        var downloaded = new List<StoredArtwork>();
        var directory = _store.ArtworkDirectory(record.Id);
        // Each kind is capped by ArtworkLimits; a failed download is not replaced by a later
        // candidate, because Take has already fixed the list.
        foreach (var group in candidates.GroupBy(item => NormalizeArtworkKind(item.Kind), StringComparer.OrdinalIgnoreCase))
        {
            var kind = group.Key;
            var max = ArtworkLimits.GetValueOrDefault(kind, 1);
            var index = 0;
            foreach (var image in group.Take(max))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var extension = ArtworkExtension(image.Url);
                // The index advances only on success, so names stay contiguous. If the first
                // screenshot fails, the second is saved as "screenshot-1" and becomes Primary.
                // Reused names overwrite earlier files at the same path.
                var fileName = $"{kind}-{index + 1}.{extension}";
                var destination = Path.Combine(directory, fileName);
                try
                {
                    await _provider.DownloadArtworkAsync(image.Url, destination, configuration.MaximumArtworkBytes, cancellationToken).ConfigureAwait(false);
                    downloaded.Add(new StoredArtwork
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        Kind = kind,
                        FileName = fileName,
                        Width = image.Width,
                        Height = image.Height,
                        Custom = false,
                        Primary = index == 0,
                        SourceUrl = image.Url
                    });
                    index++;
                }
                catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidOperationException)
                {
                    _logger.LogWarning(exception, "Could not cache {ArtworkKind} for game {GameTitle}", kind, metadata.Title);
                }
            }
        }

        // Old scraped files are deleted only when no new download reused their file name, because
        // a reused name already points at the fresh file.
        foreach (var old in oldScraped.Where(old => downloaded.All(current => !string.Equals(old.FileName, current.FileName, StringComparison.OrdinalIgnoreCase))))
        {
            _store.DeleteArtworkFile(record.Id, old);
        }

        return custom.Concat(downloaded).ToList();
    }

    /// <summary>
    /// SizeBytes carries ContentSize, the hashed byte count, which for an archive is the entry's
    /// content rather than the archive file's size.
    /// </summary>
    private static CatalogMatchFile ToCatalogFile(GameRecord record)
        => new()
        {
            ClientId = record.Id,
            FileName = record.FileName,
            Crc32 = record.Crc32,
            Md5 = record.Md5,
            Sha1 = record.Sha1,
            SizeBytes = record.ContentSize
        };

    /// <summary>
    /// Walks directories depth-first with an explicit stack and yields lazily. A directory whose
    /// files or subdirectories cannot be listed is skipped without failing the scan, and when its
    /// subdirectory listing fails, its files have already been yielded but its children are never
    /// visited.
    /// </summary>
    private static IEnumerable<string> EnumerateFilesSafely(string root, bool recursive)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();

            string[] files;
            try
            {
                files = Directory.GetFiles(directory);
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }
            catch (IOException)
            {
                continue;
            }

            foreach (var file in files)
            {
                yield return file;
            }

            if (recursive)
            {
                string[] directories;
                try
                {
                    directories = Directory.GetDirectories(directory);
                }
                catch (UnauthorizedAccessException)
                {
                    continue;
                }
                catch (IOException)
                {
                    continue;
                }

                foreach (var child in directories)
                {
                    pending.Push(child);
                }
            }
        }
    }

    /// <summary>
    /// Hashes a plain file, or the first non-directory entry of a zip or 7z archive whose extension
    /// belongs to the console and is not itself zip or 7z. Returns null when no such entry exists
    /// or when I/O, access or invalid-operation errors occur; cancellation still propagates.
    /// </summary>
    internal static async Task<RomFingerprint?> FingerprintAsync(string path, IReadOnlySet<string> systemExtensions, CancellationToken cancellationToken, string? systemId = null)
    {
        try
        {
            var extension = Path.GetExtension(path).TrimStart('.');
            if (extension.Equals("zip", StringComparison.OrdinalIgnoreCase) || extension.Equals("7z", StringComparison.OrdinalIgnoreCase))
            {
                using var archive = ArchiveFactory.OpenArchive(path);
                var entry = archive.Entries.Where(item => !item.IsDirectory)
                    .FirstOrDefault(item => systemExtensions.Contains(Path.GetExtension(item.Key ?? string.Empty).TrimStart('.')) && !Path.GetExtension(item.Key ?? string.Empty).Equals(".zip", StringComparison.OrdinalIgnoreCase) && !Path.GetExtension(item.Key ?? string.Empty).Equals(".7z", StringComparison.OrdinalIgnoreCase));
                if (entry is null)
                {
                    return null;
                }

                await using var stream = entry.OpenEntryStream();
                // The entry's own name and size are passed on, so RetroAchievements support and
                // prefix length depend on the inner ROM rather than on the archive.
                return await HashStreamAsync(stream, cancellationToken, systemId ?? string.Empty, entry.Key ?? Path.GetFileName(path), entry.Size).ConfigureAwait(false);
            }

            // A 128 KiB buffer with sequential-scan hints matches the read buffer used in
            // HashStreamAsync.
            await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.Asynchronous | FileOptions.SequentialScan);
            return await HashStreamAsync(input, cancellationToken, systemId ?? string.Empty, Path.GetFileName(path), input.Length).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the stream once and feeds every chunk to CRC-32, MD5 and SHA-1. When the console and
    /// extension are supported, it also feeds a separate MD5 shaped by RetroAchievementsHashing,
    /// through either a byte-swapped path or a prefix-then-body path.
    /// </summary>
    private static async Task<RomFingerprint?> HashStreamAsync(Stream stream, CancellationToken cancellationToken, string systemId, string fileName, long contentLength)
    {
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        using var sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        using var retroAchievementsMd5 = RetroAchievementsHashing.Supports(systemId, Path.GetExtension(fileName)) ? IncrementalHash.CreateHash(HashAlgorithmName.MD5) : null;
        var crc32 = new Crc32();
        var buffer = new byte[128 * 1024];
        // The pattern binds PrefixLength to length and allocates a buffer only when it is
        // positive; otherwise the prefix is empty and every byte goes to AppendBody.
        var prefix = RetroAchievementsHashing.PrefixLength(systemId, contentLength) is var length and > 0 ? new byte[length] : [];
        var prefixCount = 0;
        // A swap width above 1 sends all RetroAchievements bytes through the byte-swapped path
        // instead of the prefix-then-body path, carrying partial groups between reads in
        // retroSwapBuffer.
        var retroSwapWidth = RetroAchievementsHashing.SwapWidth(systemId, Path.GetExtension(fileName));
        var retroSwapBuffer = retroSwapWidth > 1 ? new byte[retroSwapWidth] : [];
        var retroSwapCount = 0;
        // For arcade, AppendPrefix is called once before any data is read, with an empty span.
        if (retroAchievementsMd5 is not null && systemId.Equals("arcade", StringComparison.OrdinalIgnoreCase))
        {
            RetroAchievementsHashing.AppendPrefix(retroAchievementsMd5, systemId, fileName, contentLength, ReadOnlySpan<byte>.Empty);
        }

        long size = 0;
        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            var data = buffer.AsSpan(0, read);
            md5.AppendData(data);
            sha1.AppendData(data);
            crc32.Append(data);
            size += read;
            if (retroAchievementsMd5 is not null)
            {
                if (retroSwapWidth > 1)
                {
                    RetroAchievementsHashing.AppendByteSwapped(retroAchievementsMd5, data, retroSwapBuffer, ref retroSwapCount);
                }
                else
                {
                    // Each chunk first fills the prefix buffer. With a 512-byte prefix and a first
                    // read of 300 bytes, nothing is appended yet; the next read supplies 212
                    // bytes, completes the prefix so AppendPrefix runs once, and sends its
                    // remaining bytes to AppendBody.
                    var consumed = 0;
                    if (prefixCount < prefix.Length)
                    {
                        var count = Math.Min(prefix.Length - prefixCount, read);
                        data[..count].CopyTo(prefix.AsSpan(prefixCount));
                        prefixCount += count;
                        consumed = count;
                        if (prefixCount == prefix.Length)
                        {
                            RetroAchievementsHashing.AppendPrefix(retroAchievementsMd5, systemId, fileName, contentLength, prefix);
                        }
                    }

                    if (consumed < read)
                    {
                        RetroAchievementsHashing.AppendBody(retroAchievementsMd5, systemId, fileName, data[consumed..]);
                    }
                }
            }
        }

        // Bytes left over that do not fill a whole swap group are handed to FlushByteSwapped after
        // the stream ends.
        if (retroAchievementsMd5 is not null && retroSwapCount > 0)
        {
            RetroAchievementsHashing.FlushByteSwapped(retroAchievementsMd5, retroSwapBuffer, ref retroSwapCount);
        }

        // A stream shorter than the prefix never triggers the in-loop AppendPrefix, so the
        // collected partial prefix is appended here instead.
        if (retroAchievementsMd5 is not null && prefixCount < prefix.Length)
        {
            RetroAchievementsHashing.AppendPrefix(retroAchievementsMd5, systemId, fileName, contentLength, prefix.AsSpan(0, prefixCount));
        }

        // CRC-32 is formatted as eight lowercase hex digits, and size is the count of bytes
        // actually read, which is what the scan stores as ContentSize.
        return new RomFingerprint(crc32.GetCurrentHashAsUInt32().ToString("x8", CultureInfo.InvariantCulture), Convert.ToHexString(md5.GetHashAndReset()).ToLowerInvariant(), Convert.ToHexString(sha1.GetHashAndReset()).ToLowerInvariant(), size, retroAchievementsMd5 is null ? null : Convert.ToHexString(retroAchievementsMd5.GetHashAndReset()).ToLowerInvariant());
    }

    private static void AddPrimaryCandidate(ICollection<GameArtwork> candidates, string kind, string? url)
    {
        // Blank URLs, and URLs already present in any kind when compared case-insensitively, are
        // not added.
        if (!string.IsNullOrWhiteSpace(url) && candidates.All(item => !string.Equals(item.Url, url, StringComparison.OrdinalIgnoreCase)))
        {
            candidates.Add(new GameArtwork { Kind = kind, Url = url });
        }
    }

    /// <summary>
    /// Known aliases map onto the kinds in ArtworkLimits; any other value passes through trimmed
    /// and lowercased and is kept only if the selection contains it.
    /// </summary>
    private static string NormalizeArtworkKind(string kind) => kind.Trim().ToLowerInvariant() switch
    {
        "box" or "box_front" or "front_cover" or "poster" => "cover",
        "back_box" or "back_cover" => "box_back",
        "fanart" or "background" => "backdrop",
        "clearlogo" or "clear_logo" => "logo",
        "screen" or "gameplay" or "title_screen" => "screenshot",
        "cartridge" or "cart" or "disc" or "disk" => "media",
        var value => value
    };

    /// <summary>
    /// Only the URL path is examined, so a path ending in ".PNG" followed by a query string yields
    /// "png". Relative URLs and unlisted extensions fall back to "jpg".
    /// </summary>
    private static string ArtworkExtension(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            var extension = Path.GetExtension(uri.AbsolutePath).TrimStart('.').ToLowerInvariant();
            if (extension is "jpg" or "jpeg" or "png" or "webp" or "gif")
            {
                return extension;
            }
        }

        return "jpg";
    }
}
