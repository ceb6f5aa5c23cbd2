/*
 * Drives the plugin's HTTP routes and its GameStore through the shared host fixture to check
 * refusals and failure paths: missing or unknown tokens, admin-only routes, disabled ROM delivery,
 * duplicate libraries and overlapping scans, bad library and upload input, failed scans, the
 * artwork size cap, an unreachable catalog, and persistence in a fresh store. Tests that change
 * Plugin.Instance configuration set it back in a finally block, because that configuration is
 * shared by every test in the "host" collection.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MediaBrowser.Common.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Jellyfin.Plugin.BrileTra.Tests;

/// <summary>The rules and error paths the jobs rest on.</summary>
[Collection("host")]
public sealed class RuleTests(PluginHost host)
{
    /// <summary>
    /// _player carries the fixture's default token and _admin carries PluginHost.AdminToken; the
    /// admin-route test needs the first to pass as a user but not as an administrator.
    /// </summary>
    private readonly HttpClient _player = host.Client();
    private readonly HttpClient _admin = host.Client(PluginHost.AdminToken);

    [Fact]
    public async Task RequestsWithoutAUserAreRefused()
    {
        // A missing token and a token the server does not know must both give 401, on the games
        // list and on the libraries list.
        using var anonymous = host.Client(token: null);
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/TorteVan/Games/Games")).StatusCode);
        using var unknown = host.Client("no-such-token");
        Assert.Equal(HttpStatusCode.Unauthorized, (await unknown.GetAsync("/TorteVan/Games/Libraries")).StatusCode);
    }

    [Theory]
    [InlineData("GET", "/TorteVan/Games/Admin/Status")]
    [InlineData("POST", "/TorteVan/Games/Admin/Libraries/x/Scan")]
    [InlineData("DELETE", "/TorteVan/Games/Admin/Games/x/Artwork/y")]
    public async Task AdminRoutesForbidPlainUsers(string method, string route)
    {
        // The ids x and y need not exist: the expected answer is 403, not 404, so the role check
        // must come before any lookup.
        var response = await _player.SendAsync(new HttpRequestMessage(new HttpMethod(method), route));
        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
    }

    [Fact]
    public async Task RomDeliveryOffForbidsDownloads()
    {
        var gameId = await AnyGame();
        // The flag sits on the shared plugin configuration, so finally sets it back to true even
        // when the assertion fails.
        Plugin.Instance!.Configuration.AllowRomDownloads = false;
        try
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await _player.GetAsync($"/TorteVan/Games/Games/{gameId}/File")).StatusCode);
        }
        finally
        {
            Plugin.Instance.Configuration.AllowRomDownloads = true;
        }
    }

    [Fact]
    public async Task DuplicateLibrariesAndSecondScansConflict()
    {
        // Forty 2048-byte files, each seeded with its own index so no two bodies are equal.
        var folder = host.Folder(Enumerable.Range(0, 40).Select(index => ($"Game {index}.gb", Roms.Body(2048, index))).ToArray());
        var libraryId = await host.AddScannedLibrary(new { name = "GB", systemId = "game-boy", path = folder });
        // A second library over the same folder and console is refused with 409 even though its
        // name differs.
        var duplicate = await _admin.PostAsJsonAsync("/TorteVan/Games/Admin/Libraries", new { name = "Again", systemId = "game-boy", path = folder });
        Assert.Equal(HttpStatusCode.Conflict, duplicate.StatusCode);

        // The first scan request is accepted with 202; a second one while that scan runs must get
        // 409.
        Assert.Equal(HttpStatusCode.Accepted, (await _admin.PostAsync($"/TorteVan/Games/Admin/Libraries/{libraryId}/Scan", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await _admin.PostAsync($"/TorteVan/Games/Admin/Libraries/{libraryId}/Scan", null)).StatusCode);
        await host.WaitForScan();
    }

    [Fact]
    public async Task LibrariesNeedAFolderAndAKnownConsole()
    {
        // The first request pairs a known console with a missing folder and the second a real
        // folder with a console the catalog lacks, so each fails for one reason only.
        var missing = await _admin.PostAsJsonAsync("/TorteVan/Games/Admin/Libraries", new { name = "X", systemId = "nes", path = "/no/such/folder" });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        var unknown = await _admin.PostAsJsonAsync("/TorteVan/Games/Admin/Libraries", new { name = "X", systemId = "dreamcast", path = host.Folder() });
        Assert.Equal("Choose a console provided by the TorteVan catalog.", (await unknown.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Theory]
    [InlineData("banner", "art.png", "Choose a supported artwork type.")]
    [InlineData("cover", "art.bmp", "Upload a JPG, PNG, WebP, or GIF image.")]
    [InlineData("cover", "art.jpg", "The uploaded file is not a valid image.")]
    public async Task UploadsThatAreNotImagesOfAKnownKindAreRejected(string kind, string fileName, string error)
    {
        var gameId = await AnyGame();
        // The same eight bytes go up in every case, and each case breaks one rule: an unknown
        // kind, an unsupported extension, or content that is not a valid image under a .jpg name;
        // none may leave custom artwork on the game.
        var response = await _admin.PostAsync($"/TorteVan/Games/Admin/Games/{gameId}/Artwork", JobTests.Upload(kind, fileName, [137, 80, 78, 71, 13, 10, 26, 10]));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(error, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.DoesNotContain(host.Services.GetRequiredService<GameStore>().Game(gameId)!.Artwork, item => item.Custom);
    }

    [Fact]
    public async Task ScanOfAMissingFolderFailsAndRecordsTheError()
    {
        var folder = host.Folder();
        var libraryId = await host.AddScannedLibrary(new { name = "Gone", systemId = "snes", path = folder });
        // The folder is removed after the library exists, so the next scan finds it gone; the
        // failure must show as the Failed stage and in the library's lastError naming the path.
        Directory.Delete(folder);
        await _admin.PostAsync($"/TorteVan/Games/Admin/Libraries/{libraryId}/Scan", null);
        await host.WaitForScan();

        var status = await _admin.GetFromJsonAsync<JsonElement>("/TorteVan/Games/Admin/Status");
        Assert.Equal("Failed", status.GetProperty("scan").GetProperty("stage").GetString());
        var library = status.GetProperty("libraries").EnumerateArray().Single(item => item.GetProperty("id").GetString() == libraryId);
        Assert.Contains(folder, library.GetProperty("lastError").GetString());
    }

    [Fact]
    public async Task ArtworkPastTheLimitIsNotCached()
    {
        // With a 16-byte cap the artwork is over the limit; matching still sets Metadata, but no
        // artwork record or file may remain.
        Plugin.Instance!.Configuration.MaximumArtworkBytes = 16;
        try
        {
            var gameId = await AnyGame();
            var game = host.Services.GetRequiredService<GameStore>().Game(gameId)!;
            Assert.NotNull(game.Metadata);
            Assert.Empty(game.Artwork);
            Assert.Empty(Directory.GetFiles(host.Services.GetRequiredService<GameStore>().ArtworkDirectory(gameId)));
        }
        finally
        {
            Plugin.Instance.Configuration.MaximumArtworkBytes = new PluginConfiguration().MaximumArtworkBytes;
        }
    }

    [Fact]
    public async Task AnUnreachableCatalogAnswersBadGateway()
    {
        var address = Plugin.Instance!.Configuration.CatalogUrl;
        // The catalog address is swapped for one the test expects to be unreachable, and the
        // systems list, which comes from the catalog, must then answer 502.
        Plugin.Instance.Configuration.CatalogUrl = "http://127.0.0.1:9";
        try
        {
            Assert.Equal(HttpStatusCode.BadGateway, (await _player.GetAsync("/TorteVan/Games/Systems")).StatusCode);
        }
        finally
        {
            Plugin.Instance.Configuration.CatalogUrl = address;
        }
    }

    [Fact]
    public async Task TheStoreKeepsEverythingAcrossARestart()
    {
        var gameId = await AnyGame();
        await _player.PostAsJsonAsync($"/TorteVan/Games/Games/{gameId}/State", new { favorite = true });
        // A second GameStore over the same application paths sees only what was written to disk,
        // so reading the game, its library, its metadata and the favorite from it shows they were
        // persisted.
        var restarted = new GameStore(host.Services.GetRequiredService<IApplicationPaths>());
        var game = restarted.Game(gameId)!;
        Assert.NotNull(restarted.Library(game.LibraryId));
        Assert.NotNull(game.Metadata);
        Assert.True(restarted.UserStates(Guid.Parse("8e1b4c6d-2a3f-4d9b-8c7a-6b5e4d3c2b02"))[gameId].Favorite);
    }

    /// <summary>
    /// Scans a 4096-byte SNES file with a catalog title and returns that game's id.
    /// </summary>
    private async Task<string> AnyGame() => (await host.ScannedGame("snes", "Chrono Trigger (USA).sfc", Roms.Body(4096))).GameId;
}
