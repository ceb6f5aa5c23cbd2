/*
 * Exposes the plugin's HTTP API for a game library: user endpoints list libraries and games, serve
 * ROM files, artwork and gameplay previews, and record per-user state, while administrator
 * endpoints manage libraries, scans, metadata overrides, custom artwork and the supporter link.
 * Most reads go through the injected GameStore, with each user request first resolving the
 * caller's id from claims and filtering by GameLibraryAccess. Responses are built by MapGame,
 * MapMetadata and MapLibrary, which merge stored overrides and artwork over catalog metadata.
 * Plugin.Instance configuration is read per request, so toggles such as ROM delivery and previews
 * take effect without a restart.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Security.Claims;

namespace Jellyfin.Plugin.BrileTra;

/// <summary>
/// The class-level Authorize requires an authenticated caller for every action, and administrator
/// actions add a role requirement on top. User actions still call CurrentUserId and return 401 when
/// no claim holds a parseable GUID, because the access rules and per-user state are keyed by that
/// id.
/// </summary>
[ApiController]
[Authorize]
public sealed class GamesController : ControllerBase
{
    /// <summary>
    /// Role name used by every administrator-only endpoint; changing it changes who can manage
    /// libraries, artwork and the supporter link.
    /// </summary>
    private const string AdministratorRole = "Administrator";
    /// <summary>
    /// Shared source of libraries, games, per-user state and artwork paths; every endpoint except
    /// Capabilities, Systems and the supporter endpoints reads or writes through it.
    /// </summary>
    private readonly GameStore _store;
    /// <summary>
    /// Runs library scans; AddLibrary starts one for the new library, ScanLibrary starts one on
    /// demand, and AdminStatus reports its Status.
    /// </summary>
    private readonly GameScanCoordinator _scanCoordinator;
    private readonly IGameMetadataProvider _provider;
    private readonly TorteVanCatalogClient _catalogClient;
    private readonly ILogger<GamesController> _logger;

    public GamesController(
        GameStore store,
        GameScanCoordinator scanCoordinator,
        IGameMetadataProvider provider,
        TorteVanCatalogClient catalogClient,
        ILogger<GamesController> logger)
    {
        _store = store;
        _scanCoordinator = scanCoordinator;
        _provider = provider;
        _catalogClient = catalogClient;
        _logger = logger;
    }

    [HttpGet("/TorteVan/Games/Capabilities")]
    public IActionResult Capabilities()
    {
        // When the plugin instance is not available, a fresh PluginConfiguration supplies the
        // default toggles, so the endpoint still answers.
        var configuration = Plugin.Instance?.Configuration ?? new PluginConfiguration();
        // gameplayPreviews mirrors the check in Preview: both the flag and a non-blank supporter
        // token are needed, so a client told true here will not get the 403 from that endpoint for
        // configuration reasons.
        return Ok(new
        {
            serverName = "TorteVan Games",
            serverVersion = typeof(Plugin).Assembly.GetName().Version?.ToString() ?? "1.2.0.0",
            privateApiVersion = 3,
            multipleLibraries = true,
            consoleSelection = true,
            metadataCatalog = true,
            customArtwork = true,
            hiddenGames = true,
            retroAchievements = true,
            romDelivery = configuration.AllowRomDownloads,
            savesAndStates = true,
            gameplayPreviews = configuration.EnableGameplayPreviews && !string.IsNullOrWhiteSpace(configuration.SupporterAccessToken),
            metadataProviders = new[] { _provider.Name }
        });
    }

    /// <summary>
    /// Reports the supporter link state; connected is true only when an entitlement came back and
    /// its Active is true, so a null entitlement reads as disconnected. Only HttpRequestException
    /// becomes a 502; other failures propagate.
    /// </summary>
    [HttpGet("/TorteVan/Games/Admin/Supporter")]
    [Authorize(Roles = AdministratorRole)]
    public async Task<IActionResult> SupporterStatus(CancellationToken cancellationToken)
    {
        try
        {
            var entitlement = await _catalogClient.GetSupporterEntitlementAsync(cancellationToken).ConfigureAwait(false);
            return Ok(new { connected = entitlement?.Active == true, status = entitlement });
        }
        catch (HttpRequestException exception)
        {
            _logger.LogWarning(exception, "Could not verify TorteVan supporter access");
            return StatusCode(StatusCodes.Status502BadGateway, new { connected = false, error = "TorteVan supporter verification is unavailable." });
        }
    }

    /// <summary>
    /// Begins a device-style link with the catalog client, labelling the device with the server's
    /// machine name, and returns the client's response unchanged for the admin page to show.
    /// </summary>
    [HttpPost("/TorteVan/Games/Admin/Supporter/Start")]
    [Authorize(Roles = AdministratorRole)]
    public async Task<IActionResult> StartSupporterLink(CancellationToken cancellationToken)
    {
        try
        {
            var response = await _catalogClient
                .StartSupporterLinkAsync("Jellyfin server " + Environment.MachineName, cancellationToken)
                .ConfigureAwait(false);
            return Ok(response);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException)
        {
            _logger.LogWarning(exception, "Could not begin TorteVan supporter linking");
            return StatusCode(StatusCodes.Status502BadGateway, new { error = "TorteVan supporter linking is unavailable." });
        }
    }

    /// <summary>
    /// Completes the link started by StartSupporterLink using the device secret from that step; the
    /// admin page calls this repeatedly until the returned status changes.
    /// </summary>
    [HttpPost("/TorteVan/Games/Admin/Supporter/Poll")]
    [Authorize(Roles = AdministratorRole)]
    public async Task<IActionResult> PollSupporterLink([FromBody] SupporterDevicePollRequest request, CancellationToken cancellationToken)
    {
        // A blank secret is rejected before any outbound call.
        if (string.IsNullOrWhiteSpace(request.DeviceSecret))
        {
            return BadRequest(new { error = "The device link secret is required." });
        }

        try
        {
            var response = await _catalogClient
                .PollSupporterLinkAsync(request.DeviceSecret, cancellationToken)
                .ConfigureAwait(false);
            // Only an "approved" status, compared case-insensitively, with a non-blank token
            // changes configuration; any other status, such as one still pending, is returned
            // as-is.
            if (response.Status.Equals("approved", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(response.AccessToken))
            {
                // If the plugin is not loaded, the InvalidOperationException thrown here is caught
                // below and turned into a 502, so no token is stored.
                var plugin = Plugin.Instance ?? throw new InvalidOperationException("The plugin is not active.");
                var configuration = plugin.Configuration;
                configuration.SupporterAccessToken = response.AccessToken;
                // Linking also turns previews on, so after approval both conditions checked in
                // Capabilities and Preview hold.
                configuration.EnableGameplayPreviews = true;
                plugin.UpdateConfiguration(configuration);
                // The token is cleared from the response after being saved, so it stays in server
                // configuration and is not sent back in the response body.
                response.AccessToken = null;
            }

            return Ok(response);
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException)
        {
            _logger.LogWarning(exception, "Could not finish TorteVan supporter linking");
            return StatusCode(StatusCodes.Status502BadGateway, new { error = "TorteVan supporter linking is unavailable." });
        }
    }

    /// <summary>
    /// Unlinks by clearing the stored token; a missing plugin instance still returns 204, so the
    /// call is idempotent.
    /// </summary>
    [HttpDelete("/TorteVan/Games/Admin/Supporter")]
    [Authorize(Roles = AdministratorRole)]
    public IActionResult DisconnectSupporter()
    {
        var plugin = Plugin.Instance;
        if (plugin is null)
        {
            return NoContent();
        }

        var configuration = plugin.Configuration;
        // EnableGameplayPreviews is left as it was, but because Capabilities and Preview also
        // require a non-blank token, previews stop working once the token is empty.
        configuration.SupporterAccessToken = string.Empty;
        plugin.UpdateConfiguration(configuration);
        return NoContent();
    }

    /// <summary>
    /// Returns the console list from the metadata provider; both network and invalid-operation
    /// failures map to 502 instead of a 500.
    /// </summary>
    [HttpGet("/TorteVan/Games/Systems")]
    public async Task<IActionResult> Systems(CancellationToken cancellationToken)
    {
        try
        {
            var systems = await _provider.GetSystemsAsync(cancellationToken).ConfigureAwait(false);
            return Ok(new { systems });
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException)
        {
            _logger.LogWarning(exception, "Could not load TorteVan console definitions");
            return StatusCode(StatusCodes.Status502BadGateway, new { error = "The TorteVan game catalog is unavailable." });
        }
    }

    /// <summary>
    /// Lists only the libraries the caller may access, each with game counts computed from one
    /// snapshot of all games; paths and allowed users are omitted for non-administrators.
    /// </summary>
    [HttpGet("/TorteVan/Games/Libraries")]
    public IActionResult Libraries()
    {
        var currentUserId = CurrentUserId();
        if (!currentUserId.HasValue)
        {
            return Unauthorized();
        }

        // The game list is fetched once and passed to MapLibrary for every library, instead of
        // being queried per library.
        var games = _store.Games();
        var libraries = _store.Libraries()
            .Where(item => GameLibraryAccess.Allows(item, currentUserId.Value))
            .Select(item => MapLibrary(item, games))
            .ToList();
        return Ok(new { libraries });
    }

    /// <summary>
    /// Paged game list for a user, filtered by optional library, console and search text, then
    /// restricted to libraries the caller may access and sorted by display title.
    /// </summary>
    [HttpGet("/TorteVan/Games/Games")]
    public IActionResult Games([FromQuery] string? libraryId = null, [FromQuery] string? systemId = null, [FromQuery] string? search = null, [FromQuery] int offset = 0, [FromQuery] int limit = 250)
    {
        var currentUserId = CurrentUserId();
        if (!currentUserId.HasValue)
        {
            return Unauthorized();
        }

        // Accessible library ids are gathered first, so games from libraries the caller cannot see
        // are dropped even when libraryId names such a library.
        var accessibleLibraryIds = _store.Libraries()
            .Where(item => GameLibraryAccess.Allows(item, currentUserId.Value))
            .Select(item => item.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A game whose library no longer exists is not in the accessible set, so it is excluded
        // here.
        var games = _store.Games(libraryId, systemId).Where(item => accessibleLibraryIds.Contains(item.LibraryId));
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The trimmed search text matches, case-insensitively, either the display title
            // (override, catalog title or file-name title) or the raw file name.
            var query = search.Trim();
            games = games.Where(item => DisplayTitle(item).Contains(query, StringComparison.OrdinalIgnoreCase)
                || item.FileName.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        // The whole filtered list is sorted and materialised so totalRecordCount reflects every
        // match, not just the returned page.
        var orderedGames = games.OrderBy(DisplayTitle, StringComparer.OrdinalIgnoreCase).ToList();
        var states = _store.UserStates(currentUserId.Value);
        // A negative offset is treated as 0; an offset past the end yields an empty items list
        // with the true total.
        var start = Math.Max(0, offset);
        // The page size is kept within 1..500; for example limit=0 becomes 1 and limit=1000
        // becomes 500, and the clamped value is echoed back as limit.
        var take = Math.Clamp(limit, 1, 500);
        return Ok(new
        {
            items = orderedGames.Skip(start).Take(take).Select(item => MapGame(item, states.GetValueOrDefault(item.Id))).ToList(),
            totalRecordCount = orderedGames.Count,
            startIndex = start,
            limit = take
        });
    }

    /// <summary>
    /// Unknown games and games in libraries the caller cannot access both return 404, so the
    /// response does not reveal whether a hidden game exists.
    /// </summary>
    [HttpGet("/TorteVan/Games/Games/{gameId}")]
    public IActionResult Game(string gameId)
    {
        var currentUserId = CurrentUserId();
        if (!currentUserId.HasValue)
        {
            return Unauthorized();
        }

        var game = _store.Game(gameId);
        if (game is null || !LibraryIsAccessible(game.LibraryId, currentUserId.Value))
        {
            return NotFound();
        }

        // State is looked up for this caller only; a game the user never touched maps to a null
        // state and default values in MapGame.
        var state = _store.UserStates(currentUserId.Value).GetValueOrDefault(game.Id);
        return Ok(new { game = MapGame(game, state) });
    }

    /// <summary>
    /// Stores the caller's own state for a game, using the same 404 rule as Game, and returns
    /// whatever SetUserState produced.
    /// </summary>
    [HttpPost("/TorteVan/Games/Games/{gameId}/State")]
    public IActionResult SetGameState(string gameId, [FromBody] UpdateGameStateRequest request)
    {
        var currentUserId = CurrentUserId();
        if (!currentUserId.HasValue)
        {
            return Unauthorized();
        }

        var game = _store.Game(gameId);
        if (game is null || !LibraryIsAccessible(game.LibraryId, currentUserId.Value))
        {
            return NotFound();
        }

        var state = _store.SetUserState(currentUserId.Value, game.Id, request);
        return Ok(state);
    }

    /// <summary>
    /// Serves the ROM file for GET and HEAD; the order of checks is caller id, then the
    /// administrator's download switch, then game access and file existence.
    /// </summary>
    [HttpGet("/TorteVan/Games/Games/{gameId}/File/{fileName?}")]
    [HttpHead("/TorteVan/Games/Games/{gameId}/File/{fileName?}")]
    public IActionResult DownloadGame(string gameId, string? fileName = null)
    {
        var currentUserId = CurrentUserId();
        if (!currentUserId.HasValue)
        {
            return Unauthorized();
        }

        // The switch is read per request; a missing plugin instance counts as disabled, giving
        // 403.
        if (Plugin.Instance?.Configuration.AllowRomDownloads != true)
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { error = "ROM delivery is disabled by the Jellyfin administrator." });
        }

        var game = _store.Game(gameId);
        // A file that has vanished from disk since the last scan gives 404 instead of an exception
        // when the stream is opened.
        if (game is null || !LibraryIsAccessible(game.LibraryId, currentUserId.Value) || !System.IO.File.Exists(game.FilePath))
        {
            return NotFound();
        }

        // The file is opened read-only with read sharing, a 128 KiB buffer and sequential-scan,
        // asynchronous options; the File result takes ownership of the stream and disposes it
        // after the response.
        var stream = new FileStream(
            game.FilePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // These headers are set before returning so they are present on both GET and HEAD
        // responses.
        Response.Headers["X-TorteVan-Game-Id"] = game.Id;
        Response.Headers["X-TorteVan-System"] = game.SystemId;
        // Range processing lets clients resume or fetch parts of large ROMs; the stored file name
        // is used as the download name.
        return File(stream, "application/octet-stream", game.FileName, enableRangeProcessing: true);
    }

    /// <summary>
    /// Serves one stored artwork image after the same access check as Game; ResolveArtworkPath
    /// returning null for this game and id gives 404.
    /// </summary>
    [HttpGet("/TorteVan/Games/Games/{gameId}/Artwork/{artworkId}")]
    public IActionResult Artwork(string gameId, string artworkId)
    {
        var currentUserId = CurrentUserId();
        if (!currentUserId.HasValue)
        {
            return Unauthorized();
        }

        var game = _store.Game(gameId);
        if (game is null || !LibraryIsAccessible(game.LibraryId, currentUserId.Value))
        {
            return NotFound();
        }

        var path = _store.ResolveArtworkPath(game, artworkId);
        if (path is null)
        {
            return NotFound();
        }

        // Artwork may be cached privately for a day (86400 seconds), since URLs are per game and
        // artwork id.
        Response.Headers.CacheControl = "private, max-age=86400";
        return PhysicalFile(path, ArtworkContentType(path), enableRangeProcessing: true);
    }

    /// <summary>
    /// Proxies a gameplay preview from the catalog so the catalog URL and supporter credentials
    /// stay on the server; clients reach this through the Url written by MapMetadata.
    /// </summary>
    [HttpGet("/TorteVan/Games/Games/{gameId}/Preview/{previewId}")]
    public async Task<IActionResult> Preview(string gameId, string previewId, CancellationToken cancellationToken)
    {
        var currentUserId = CurrentUserId();
        if (!currentUserId.HasValue)
        {
            return Unauthorized();
        }

        var game = _store.Game(gameId);
        if (game is null || !LibraryIsAccessible(game.LibraryId, currentUserId.Value))
        {
            return NotFound();
        }

        var configuration = Plugin.Instance?.Configuration;
        // Previews need both the flag and a non-blank supporter token; otherwise 403, matching
        // what Capabilities reports.
        if (configuration?.EnableGameplayPreviews != true || string.IsNullOrWhiteSpace(configuration.SupporterAccessToken))
        {
            return StatusCode(StatusCodes.Status403Forbidden, new { error = "Gameplay previews require an active Patreon supporter link." });
        }

        // The preview is looked up by id in the game's stored metadata, case-insensitively; a game
        // without metadata yields null and so 404.
        var preview = game.Metadata?.PreviewVideos
            .FirstOrDefault(item => string.Equals(item.Id, previewId, StringComparison.OrdinalIgnoreCase));
        if (preview is null)
        {
            return NotFound();
        }

        try
        {
            // The client's Range header is forwarded, so seeking in a video becomes a ranged
            // catalog request; the catalog response is disposed when the method ends.
            using var catalogResponse = await _catalogClient
                .OpenPreviewAsync(preview.Url, Request.Headers.Range.ToString(), cancellationToken)
                .ConfigureAwait(false);
            if (!catalogResponse.IsSuccessStatusCode)
            {
                // An upstream 401 is reported as 403, so the client does not read it as its own
                // server session having expired; other failure codes pass through unchanged.
                return StatusCode((int)(catalogResponse.StatusCode is HttpStatusCode.Unauthorized ? HttpStatusCode.Forbidden : catalogResponse.StatusCode));
            }

            // Status, content type, length, Content-Range and Accept-Ranges are copied before the
            // body is written, because headers cannot be changed once streaming starts; a 206
            // partial response therefore reaches the client as 206.
            Response.StatusCode = (int)catalogResponse.StatusCode;
            Response.ContentType = catalogResponse.Content.Headers.ContentType?.ToString() ?? preview.ContentType;
            if (catalogResponse.Content.Headers.ContentLength is { } contentLength)
            {
                Response.ContentLength = contentLength;
            }

            if (catalogResponse.Content.Headers.ContentRange is not null)
            {
                Response.Headers.ContentRange = catalogResponse.Content.Headers.ContentRange.ToString();
            }

            if (catalogResponse.Headers.AcceptRanges.Count > 0)
            {
                Response.Headers.AcceptRanges = string.Join(", ", catalogResponse.Headers.AcceptRanges);
            }

            Response.Headers.CacheControl = "private, max-age=3600";
            // The body is copied straight into the response, so EmptyResult is returned to stop
            // MVC from writing anything more.
            await catalogResponse.Content.CopyToAsync(Response.Body, cancellationToken).ConfigureAwait(false);
            return new EmptyResult();
        }
        catch (Exception exception) when (exception is HttpRequestException or InvalidOperationException)
        {
            _logger.LogWarning(exception, "Could not stream preview {PreviewId} for game {GameId}", previewId, gameId);
            return StatusCode(StatusCodes.Status502BadGateway);
        }
    }

    /// <summary>
    /// Summary for the admin page: every library with path and access list, current scan status,
    /// and totals over all games in one snapshot.
    /// </summary>
    [HttpGet("/TorteVan/Games/Admin/Status")]
    [Authorize(Roles = AdministratorRole)]
    public IActionResult AdminStatus()
    {
        // matchedGames counts games with stored metadata, and customArtworks counts every stored
        // artwork entry across all games.
        var games = _store.Games();
        return Ok(new
        {
            libraries = _store.Libraries().Select(item => MapLibrary(item, games, includePath: true, includeAccess: true)).ToList(),
            scan = _scanCoordinator.Status,
            totalGames = games.Count,
            totalBytes = games.Sum(item => item.FileSize),
            matchedGames = games.Count(item => item.Metadata is not null),
            customArtworks = games.Sum(item => item.Artwork.Count),
            metadataProviders = new[] { _provider.Name }
        });
    }

    /// <summary>
    /// Folder browser for choosing a library path on the server; an empty path lists ready drives,
    /// otherwise the immediate subfolders of the given folder.
    /// </summary>
    [HttpGet("/TorteVan/Games/Admin/Directories")]
    [Authorize(Roles = AdministratorRole)]
    public IActionResult AdminDirectories([FromQuery] string? path = null)
    {
        try
        {
            // Drives that are not ready are skipped, and a drive with a volume label is shown as
            // name plus label in brackets.
            if (string.IsNullOrWhiteSpace(path))
            {
                var roots = System.IO.DriveInfo.GetDrives()
                    .Where(drive => drive.IsReady)
                    .Select(drive => new ServerDirectoryEntry
                    {
                        Name = drive.VolumeLabel.Length > 0 ? drive.Name + " (" + drive.VolumeLabel + ")" : drive.Name,
                        Path = drive.RootDirectory.FullName
                    })
                    .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                return Ok(new ServerDirectoryResponse { Directories = roots });
            }

            // The path is trimmed and made absolute; an invalid path throws ArgumentException,
            // which the outer catch turns into 400 with the exception message.
            var fullPath = Path.GetFullPath(path.Trim());
            if (!Directory.Exists(fullPath))
            {
                return BadRequest(new { error = "That server folder does not exist." });
            }

            // Directory.GetParent returns null at a root; the path root is used as parent only
            // when the path is not itself that root, so a root folder reports no parent.
            var pathRoot = Path.GetPathRoot(fullPath);
            var parent = Directory.GetParent(fullPath)?.FullName;
            if (parent is null && !string.IsNullOrWhiteSpace(pathRoot)
                && !string.Equals(fullPath, pathRoot, StringComparison.OrdinalIgnoreCase))
            {
                parent = pathRoot;
            }

            var directories = new List<ServerDirectoryEntry>();
            // Failures for a single subfolder are logged at debug level and skipped, so one
            // unreadable entry does not fail the whole listing; a failure to enumerate the folder
            // itself reaches the outer catch.
            foreach (var directoryPath in Directory.EnumerateDirectories(fullPath))
            {
                try
                {
                    var directory = new DirectoryInfo(directoryPath);
                    directories.Add(new ServerDirectoryEntry { Name = directory.Name, Path = directory.FullName });
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    _logger.LogDebug(exception, "Could not inspect server folder {Directory}", directoryPath);
                }
            }

            return Ok(new ServerDirectoryResponse
            {
                Path = fullPath,
                ParentPath = parent,
                Directories = directories.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase).ToList()
            });
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Access-denied errors get a fixed message; other errors return the exception message.
            return BadRequest(new { error = exception is UnauthorizedAccessException ? "The Jellyfin server cannot read that folder." : exception.Message });
        }
    }

    /// <summary>
    /// Administrator game list with the same filtering, sorting and paging as Games, but without
    /// the access filter and without per-user state.
    /// </summary>
    [HttpGet("/TorteVan/Games/Admin/Games")]
    [Authorize(Roles = AdministratorRole)]
    public IActionResult AdminGames([FromQuery] string? libraryId = null, [FromQuery] string? systemId = null, [FromQuery] string? search = null, [FromQuery] int offset = 0, [FromQuery] int limit = 250)
    {
        var games = _store.Games(libraryId, systemId);
        if (!string.IsNullOrWhiteSpace(search))
        {
            var query = search.Trim();
            games = games.Where(item => DisplayTitle(item).Contains(query, StringComparison.OrdinalIgnoreCase)
                || item.FileName.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        var orderedGames = games.OrderBy(DisplayTitle, StringComparer.OrdinalIgnoreCase).ToList();
        var start = Math.Max(0, offset);
        var take = Math.Clamp(limit, 1, 500);
        return Ok(new
        {
            items = orderedGames.Skip(start).Take(take).Select(item => MapGame(item, null)).ToList(),
            totalRecordCount = orderedGames.Count,
            startIndex = start,
            limit = take
        });
    }

    /// <summary>
    /// Returns any game regardless of library access, with no user state applied.
    /// </summary>
    [HttpGet("/TorteVan/Games/Admin/Games/{gameId}")]
    [Authorize(Roles = AdministratorRole)]
    public IActionResult AdminGame(string gameId)
    {
        var game = _store.Game(gameId);
        return game is null ? NotFound() : Ok(new { game = MapGame(game, null) });
    }

    /// <summary>
    /// Adds a library and immediately starts a scan for it; validation runs first, then the
    /// duplicate check.
    /// </summary>
    [HttpPost("/TorteVan/Games/Admin/Libraries")]
    [Authorize(Roles = AdministratorRole)]
    public async Task<IActionResult> AddLibrary([FromBody] AddGameLibraryRequest request, CancellationToken cancellationToken)
    {
        var validationError = await ValidateLibraryRequest(request, cancellationToken).ConfigureAwait(false);
        if (validationError is not null)
        {
            return BadRequest(new { error = validationError });
        }

        // A duplicate means the same console and the same absolute folder, both compared
        // case-insensitively; the same folder under a different console is allowed.
        if (_store.Libraries().Any(item => string.Equals(item.SystemId, request.SystemId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFullPath(item.Path), Path.GetFullPath(request.Path), StringComparison.OrdinalIgnoreCase)))
        {
            return Conflict(new { error = "That console folder is already configured." });
        }

        try
        {
            var library = _store.AddLibrary(request);
            // The result of Start is not checked, so if another scan is running the library is
            // still created and 201 returned.
            _scanCoordinator.Start(library.Id);
            // The new library is mapped with an empty game list, so its counts start at 0 until
            // the scan stores games.
            return Created("/TorteVan/Games/Admin/Libraries/" + library.Id, MapLibrary(library, Array.Empty<GameRecord>(), includePath: true, includeAccess: true));
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return BadRequest(new { error = exception.Message });
        }
    }

    /// <summary>
    /// Updates an existing library after the same validation as AddLibrary; a missing id gives 404
    /// before validation, and no scan is started here.
    /// </summary>
    [HttpPut("/TorteVan/Games/Admin/Libraries/{libraryId}")]
    [Authorize(Roles = AdministratorRole)]
    public async Task<IActionResult> UpdateLibrary(string libraryId, [FromBody] UpdateGameLibraryRequest request, CancellationToken cancellationToken)
    {
        if (_store.Library(libraryId) is null)
        {
            return NotFound();
        }

        var validationError = await ValidateLibraryRequest(request, cancellationToken).ConfigureAwait(false);
        if (validationError is not null)
        {
            return BadRequest(new { error = validationError });
        }

        try
        {
            // Counts in the response come from the library's current games, since an update does
            // not rescan.
            var library = _store.UpdateLibrary(libraryId, request);
            return Ok(MapLibrary(library, _store.Games(libraryId), includePath: true, includeAccess: true));
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return BadRequest(new { error = exception.Message });
        }
    }

    /// <summary>
    /// Returns 204 when the store removed the library and 404 when it had no such id.
    /// </summary>
    [HttpDelete("/TorteVan/Games/Admin/Libraries/{libraryId}")]
    [Authorize(Roles = AdministratorRole)]
    public IActionResult DeleteLibrary(string libraryId)
    {
        return _store.DeleteLibrary(libraryId) ? NoContent() : NotFound();
    }

    /// <summary>
    /// Starts a scan for one library; Start returning false is answered with 409 and the message
    /// that a scan is already running.
    /// </summary>
    [HttpPost("/TorteVan/Games/Admin/Libraries/{libraryId}/Scan")]
    [Authorize(Roles = AdministratorRole)]
    public IActionResult ScanLibrary(string libraryId)
    {
        if (_store.Library(libraryId) is null)
        {
            return NotFound();
        }

        return _scanCoordinator.Start(libraryId)
            ? Accepted(new { libraryId, status = "started" })
            : Conflict(new { error = "A game library scan is already running." });
    }

    /// <summary>
    /// Sets the administrator's text overrides for a game; all four fields are rewritten on every
    /// call, so a field omitted or left blank clears that override.
    /// </summary>
    [HttpPut("/TorteVan/Games/Admin/Games/{gameId}")]
    [Authorize(Roles = AdministratorRole)]
    public IActionResult UpdateGame(string gameId, [FromBody] UpdateGameRequest request)
    {
        var game = _store.UpdateGame(gameId, value =>
        {
            // A cleared override is null, so MapMetadata and DisplayTitle fall back to the catalog
            // value or the file-name title.
            value.TitleOverride = CleanOptional(request.Title);
            value.SummaryOverride = CleanOptional(request.Summary);
            value.DeveloperOverride = CleanOptional(request.Developer);
            value.PublisherOverride = CleanOptional(request.Publisher);
        });

        return game is null ? NotFound() : Ok(new { game = MapGame(game, null) });
    }

    /// <summary>
    /// Uploads a custom image for a game; the RequestSizeLimit caps the whole request body,
    /// separately from the configured MaximumArtworkBytes checked below.
    /// </summary>
    [HttpPost("/TorteVan/Games/Admin/Games/{gameId}/Artwork")]
    [Authorize(Roles = AdministratorRole)]
    [RequestSizeLimit(27_262_976)]
    public async Task<IActionResult> UploadArtwork(
        string gameId,
        [FromForm] IFormFile file,
        [FromForm] string kind,
        [FromForm] bool primary,
        CancellationToken cancellationToken)
    {
        var game = _store.Game(gameId);
        if (game is null)
        {
            return NotFound();
        }

        // Aliases are normalised first, so for example "box_front" is stored as "cover"; an
        // unknown kind such as "banner" passes through unchanged and is rejected by the set check.
        kind = NormalizeArtworkKind(kind);
        if (!ArtworkKinds.Contains(kind))
        {
            return BadRequest(new { error = "Choose a supported artwork type." });
        }

        // The configured limit is used when the plugin is loaded, otherwise the default from a new
        // configuration.
        var maximumBytes = Plugin.Instance?.Configuration.MaximumArtworkBytes ?? new PluginConfiguration().MaximumArtworkBytes;
        if (file.Length <= 0 || file.Length > maximumBytes)
        {
            // The message shows the limit in whole megabytes by integer division; for example
            // 10485760 bytes prints 10, and a limit under 1 MiB prints 0.
            return BadRequest(new { error = $"Artwork must be between 1 byte and {maximumBytes / 1024 / 1024} MB." });
        }

        // The extension is taken from the client file name without its dot and lower-cased, so
        // "Cover.PNG" gives "png".
        var extension = Path.GetExtension(file.FileName).TrimStart('.').ToLowerInvariant();
        if (!ArtworkExtensions.Contains(extension))
        {
            return BadRequest(new { error = "Upload a JPG, PNG, WebP, or GIF image." });
        }

        // Id and file name use two separate new GUIDs, so the served URL does not expose the
        // on-disk name.
        var artwork = new StoredArtwork
        {
            Id = Guid.NewGuid().ToString("N"),
            Kind = kind,
            FileName = $"custom-{kind}-{Guid.NewGuid():N}.{extension}",
            Custom = true,
            Primary = primary
        };
        var destination = Path.Combine(_store.ArtworkDirectory(game.Id), artwork.FileName);
        // The upload is written to a ".part" file first, so an incomplete or rejected upload never
        // sits under the final name.
        var temporary = destination + ".part";
        try
        {
            await using (var input = file.OpenReadStream())
            await using (var output = System.IO.File.Create(temporary))
            {
                await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }

            // Both streams are closed by the end of the using block, so the header check reads the
            // complete written file; a bad header deletes the temporary file and returns 400.
            if (!LooksLikeImage(temporary, extension))
            {
                System.IO.File.Delete(temporary);
                return BadRequest(new { error = "The uploaded file is not a valid image." });
            }

            // The move into place happens before the game record changes, so the record never
            // points at a file that is not yet at its final name.
            System.IO.File.Move(temporary, destination, overwrite: true);
            _store.UpdateGame(game.Id, value =>
            {
                // When the new image is primary, every existing entry of the same normalised kind
                // loses Primary, so at most one primary per kind results from uploads; entries
                // stored under an alias kind count as the same kind.
                if (primary)
                {
                    foreach (var item in value.Artwork.Where(item => string.Equals(NormalizeArtworkKind(item.Kind), kind, StringComparison.OrdinalIgnoreCase)))
                    {
                        item.Primary = false;
                    }
                }

                value.Artwork.Add(artwork);
            });
            return Created("/TorteVan/Games/Games/" + game.Id + "/Artwork/" + artwork.Id, artwork);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Deleting a file that does not exist does not throw, so this cleanup also works when
            // the failure came after the move.
            System.IO.File.Delete(temporary);
            _logger.LogWarning(exception, "Could not save custom artwork for game {GameId}", game.Id);
            return StatusCode(StatusCodes.Status500InternalServerError, new { error = "The artwork could not be saved." });
        }
    }

    /// <summary>
    /// Deletes one artwork entry by id, case-insensitively; either the game or the entry missing
    /// gives 404.
    /// </summary>
    [HttpDelete("/TorteVan/Games/Admin/Games/{gameId}/Artwork/{artworkId}")]
    [Authorize(Roles = AdministratorRole)]
    public IActionResult DeleteArtwork(string gameId, string artworkId)
    {
        var game = _store.Game(gameId);
        var artwork = game?.Artwork.FirstOrDefault(item => string.Equals(item.Id, artworkId, StringComparison.OrdinalIgnoreCase));
        if (game is null || artwork is null)
        {
            return NotFound();
        }

        // The file is removed before the record entry, using the entry as found above.
        _store.DeleteArtworkFile(game.Id, artwork);
        _store.UpdateGame(game.Id, value => value.Artwork.RemoveAll(item => string.Equals(item.Id, artworkId, StringComparison.OrdinalIgnoreCase)));
        return NoContent();
    }

    /// <summary>
    /// Builds the client view of a game; a null state, as in the admin endpoints or for a game the
    /// user never touched, gives false flags, zero last-played time and zero play count.
    /// </summary>
    private ServerGameResponse MapGame(GameRecord game, GameUserState? state)
    {
        // Merged metadata is computed first so the response carries overrides and artwork already
        // resolved.
        var metadata = MapMetadata(game);
        return new ServerGameResponse
        {
            Id = game.Id,
            SourceId = "jellyfin:" + game.LibraryId,
            LibraryId = game.LibraryId,
            SystemId = game.SystemId,
            FileName = game.FileName,
            FileSize = game.FileSize,
            ModifiedAt = game.ModifiedAt,
            Metadata = metadata,
            Favorite = state?.Favorite ?? false,
            Hidden = state?.Hidden ?? false,
            LastPlayedAt = state?.LastPlayedAt ?? 0,
            PlayCount = state?.PlayCount ?? 0,
            RetroAchievementsHash = game.RetroAchievementsHash,
            RomUrl = $"/TorteVan/Games/Games/{game.Id}/File/{Uri.EscapeDataString(game.FileName)}"
        };
    }

    /// <summary>
    /// Merges a game's stored metadata with administrator overrides and stored artwork into a new
    /// object, copying each list so the response never shares lists with stored metadata.
    /// </summary>
    private GameMetadata MapMetadata(GameRecord game)
    {
        // An unmatched game still gets metadata built from the file name; the administrator's
        // overrides and its stored artwork are applied below, as for a matched game.
        var metadata = game.Metadata ?? new GameMetadata
        {
            Id = game.Id,
            SystemId = game.SystemId,
            Title = GameScanner.DisplayTitle(game.FileName),
            SortTitle = GameScanner.DisplayTitle(game.FileName),
            Source = new GameMetadataSource { Name = "TorteVan Games" }
        };

        // Custom entries come first, then primary ones, so the lookups below choose a custom
        // primary image over other images of the same kind; every stored entry gets a URL served
        // by Artwork.
        var artwork = game.Artwork.OrderByDescending(item => item.Custom).ThenByDescending(item => item.Primary)
            .Select(item => new GameArtwork
            {
                Kind = item.Kind,
                Url = $"/TorteVan/Games/Games/{game.Id}/Artwork/{item.Id}",
                Width = item.Width,
                Height = item.Height
            })
            .ToList();
        // Only when the game has no stored artwork at all is the metadata's own artwork list used
        // instead.
        if (artwork.Count == 0)
        {
            artwork = metadata.Artwork;
        }

        // The first entry of each normalised kind supplies the cover, backdrop and logo; with no
        // match the metadata's own URL and sizes are used.
        var customCover = artwork.FirstOrDefault(item => string.Equals(NormalizeArtworkKind(item.Kind), "cover", StringComparison.OrdinalIgnoreCase));
        var customBackdrop = artwork.FirstOrDefault(item => string.Equals(NormalizeArtworkKind(item.Kind), "backdrop", StringComparison.OrdinalIgnoreCase));
        var customLogo = artwork.FirstOrDefault(item => string.Equals(NormalizeArtworkKind(item.Kind), "logo", StringComparison.OrdinalIgnoreCase));
        // Each override replaces its catalog value only when non-null; the title override also
        // replaces SortTitle, so overridden games sort by their new title.
        return new GameMetadata
        {
            Id = metadata.Id,
            SystemId = metadata.SystemId,
            SystemName = metadata.SystemName,
            Title = game.TitleOverride ?? metadata.Title,
            SortTitle = game.TitleOverride ?? metadata.SortTitle,
            Summary = game.SummaryOverride ?? metadata.Summary,
            Storyline = metadata.Storyline,
            ReleaseDate = metadata.ReleaseDate,
            ReleaseYear = metadata.ReleaseYear,
            Developer = game.DeveloperOverride ?? metadata.Developer,
            Publisher = game.PublisherOverride ?? metadata.Publisher,
            Genres = metadata.Genres.ToList(),
            Themes = metadata.Themes.ToList(),
            Collections = metadata.Collections.ToList(),
            Franchises = metadata.Franchises.ToList(),
            GameModes = metadata.GameModes.ToList(),
            PlayerPerspectives = metadata.PlayerPerspectives.ToList(),
            MinPlayers = metadata.MinPlayers,
            MaxPlayers = metadata.MaxPlayers,
            CommunityRating = metadata.CommunityRating,
            CriticRating = metadata.CriticRating,
            RatingCount = metadata.RatingCount,
            AgeRating = metadata.AgeRating,
            VideoIds = metadata.VideoIds.ToList(),
            CoverUrl = customCover?.Url ?? metadata.CoverUrl,
            CoverWidth = customCover?.Width ?? metadata.CoverWidth,
            CoverHeight = customCover?.Height ?? metadata.CoverHeight,
            BackdropUrl = customBackdrop?.Url ?? metadata.BackdropUrl,
            LogoUrl = customLogo?.Url ?? metadata.LogoUrl,
            Source = metadata.Source,
            Artwork = artwork,
            PreviewVideos = metadata.PreviewVideos.Select(item => new GamePreviewVideo
            {
                Id = item.Id,
                Url = $"/TorteVan/Games/Games/{game.Id}/Preview/{Uri.EscapeDataString(item.Id)}",
                ContentType = item.ContentType,
                Container = item.Container,
                VideoCodec = item.VideoCodec,
                AudioCodec = item.AudioCodec,
                Width = item.Width,
                Height = item.Height,
                DurationSeconds = item.DurationSeconds,
                FileBytes = item.FileBytes,
                Authorization = "jellyfin"
            }).ToList(),
            MatchMethod = metadata.MatchMethod,
            MatchScore = metadata.MatchScore
        };
    }

    /// <summary>
    /// Builds a library response with counts from the supplied games; path and allowed users are
    /// included only when the caller asks, which only the administrator endpoints do.
    /// </summary>
    private static GameLibraryResponse MapLibrary(
        GameLibraryRecord library,
        IReadOnlyCollection<GameRecord> allGames,
        bool includePath = false,
        bool includeAccess = false)
    {
        // Games are matched to the library by id case-insensitively, so the count and byte total
        // cover only this library even when all games are passed in.
        var games = allGames.Where(item => string.Equals(item.LibraryId, library.Id, StringComparison.OrdinalIgnoreCase)).ToList();
        return new GameLibraryResponse
        {
            Id = library.Id,
            Name = library.Name,
            SystemId = library.SystemId,
            Enabled = library.Enabled,
            Recursive = library.Recursive,
            ArtworkTypes = library.ArtworkTypes.ToList(),
            ChooserArtUrl = library.ChooserArtUrlOverride,
            LastScannedAt = library.LastScannedAt,
            LastError = library.LastError,
            GameCount = games.Count,
            RomBytes = games.Sum(item => item.FileSize),
            Path = includePath ? library.Path : null,
            AllowedUserIds = includeAccess ? library.AllowedUserIds.ToList() : null
        };
    }

    /// <summary>
    /// Returns the first failing check as a user-facing message, or null when the request is
    /// usable; checks run in order: name, console, folder, then console in the catalog.
    /// </summary>
    private async Task<string?> ValidateLibraryRequest(AddGameLibraryRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            return "Enter a library name.";
        }

        if (string.IsNullOrWhiteSpace(request.SystemId))
        {
            return "Choose a console.";
        }

        if (string.IsNullOrWhiteSpace(request.Path))
        {
            return "Enter a folder available to the Jellyfin server.";
        }

        try
        {
            // The trimmed path is tested after making it absolute, the same normalisation the
            // folder browser uses.
            if (!Directory.Exists(Path.GetFullPath(request.Path.Trim())))
            {
                return "That folder is not available to the Jellyfin server.";
            }
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return exception.Message;
        }

        try
        {
            // The console id must match one from the provider, case-insensitively; a network
            // failure returns a message instead of throwing.
            var systems = await _provider.GetSystemsAsync(cancellationToken).ConfigureAwait(false);
            if (systems.All(item => !string.Equals(item.Id, request.SystemId, StringComparison.OrdinalIgnoreCase)))
            {
                return "Choose a console provided by the TorteVan catalog.";
            }
        }
        catch (HttpRequestException)
        {
            return "The TorteVan catalog could not be reached to validate the console.";
        }

        return null;
    }

    /// <summary>
    /// False both for an unknown library and for one the user is not allowed into, so callers
    /// answer either case with 404.
    /// </summary>
    private bool LibraryIsAccessible(string libraryId, Guid userId)
    {
        var library = _store.Library(libraryId);
        return library is not null && GameLibraryAccess.Allows(library, userId);
    }

    /// <summary>
    /// Reads the caller's id from the first claim of either accepted type whose value parses as a
    /// GUID, in claim order; claims that do not parse are skipped, and null means none was found.
    /// </summary>
    private Guid? CurrentUserId()
    {
        foreach (var claim in User.Claims.Where(claim =>
            claim.Type.Equals("Jellyfin-UserId", StringComparison.OrdinalIgnoreCase)
            || claim.Type.Equals(ClaimTypes.NameIdentifier, StringComparison.OrdinalIgnoreCase)))
        {
            if (Guid.TryParse(claim.Value, out var id))
            {
                return id;
            }
        }

        return null;
    }

    /// <summary>
    /// Same precedence as MapMetadata: override title, then catalog title, then a title derived
    /// from the file name; used for both search and sorting.
    /// </summary>
    private static string DisplayTitle(GameRecord game)
    {
        return game.TitleOverride ?? game.Metadata?.Title ?? GameScanner.DisplayTitle(game.FileName);
    }

    /// <summary>
    /// Blank or whitespace input becomes null, so it clears an override instead of storing empty
    /// text; other input is trimmed.
    /// </summary>
    private static string? CleanOptional(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Maps alias names to six canonical kinds after trimming and lower-casing; any other value is
    /// returned lower-cased, so comparisons against canonical kinds still fail for it.
    /// </summary>
    private static string NormalizeArtworkKind(string kind)
    {
        return kind.Trim().ToLowerInvariant() switch
        {
            "cover" or "box" or "box_front" or "front_cover" or "poster" => "cover",
            "box_back" or "back_box" or "back_cover" => "box_back",
            "backdrop" or "fanart" or "background" => "backdrop",
            "logo" or "clearlogo" or "clear_logo" => "logo",
            "screenshot" or "screen" or "gameplay" or "title_screen" => "screenshot",
            "media" or "cartridge" or "cart" or "disc" or "disk" => "media",
            var value => value
        };
    }

    /// <summary>
    /// The content type follows the file extension; anything other than png, webp or gif, including
    /// jpg, is served as JPEG.
    /// </summary>
    private static string ArtworkContentType(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            _ => "image/jpeg"
        };
    }

    /// <summary>
    /// Checks that the leading bytes of the saved file match the signature of the format its
    /// extension claims, so a renamed non-image is rejected.
    /// </summary>
    private static bool LooksLikeImage(string path, string extension)
    {
        Span<byte> header = stackalloc byte[12];
        using var stream = System.IO.File.OpenRead(path);
        // A single Read fills up to 12 bytes; a file shorter than a format's signature gives a
        // smaller count and fails, for example a 2-byte ".jpg".
        var read = stream.Read(header);
        // Each format checks only as many bytes as its signature needs; for webp, bytes 0-3 and
        // 8-11 are compared and bytes 4-7 are not checked.
        return extension switch
        {
            "jpg" or "jpeg" => read >= 3 && header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF,
            "png" => read >= 8 && header[..8].SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }),
            "gif" => read >= 6 && (header[..6].SequenceEqual("GIF87a"u8) || header[..6].SequenceEqual("GIF89a"u8)),
            "webp" => read >= 12 && header[..4].SequenceEqual("RIFF"u8) && header[8..12].SequenceEqual("WEBP"u8),
            _ => false
        };
    }

    /// <summary>
    /// Holds the six canonical kinds NormalizeArtworkKind produces; uploads are accepted only for
    /// these.
    /// </summary>
    private static readonly HashSet<string> ArtworkKinds = new(StringComparer.OrdinalIgnoreCase)
    {
        "cover", "box_back", "backdrop",
        "logo", "screenshot", "media"
    };

    /// <summary>
    /// Every extension allowed here has a matching case in LooksLikeImage and a content type in
    /// ArtworkContentType, with jpg and jpeg both served as JPEG.
    /// </summary>
    private static readonly HashSet<string> ArtworkExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "jpg", "jpeg", "png", "webp", "gif"
    };
}
