using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Jellyfin.Plugin.BrileTra.Tests;

/// <summary>One short test a job, over HTTP through the host stand-in.</summary>
[Collection("host")]
public sealed class JobTests(PluginHost host)
{
    /// <summary>
    /// Twelve fixed bytes; the cover test compares only the first eight of them.
    /// </summary>
    private static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13];

    /// <summary>
    /// Sends the default player token; `_admin` below sends the admin token. Every test here works
    /// against one shared host.
    /// </summary>
    private readonly HttpClient _player = host.Client();
    private readonly HttpClient _admin = host.Client(PluginHost.AdminToken);

    [Fact]
    public void PluginLoadsWithItsConfigurationAndServices()
    {
        Assert.Equal("TorteVan Games", Plugin.Instance!.Name);
        Assert.StartsWith("http://127.0.0.1:", Plugin.Instance.Configuration.CatalogUrl);
        // The catalog client must be the very instance that is registered as the metadata
        // provider, not a second copy.
        Assert.Same(host.Services.GetRequiredService<TorteVanCatalogClient>(), host.Services.GetRequiredService<IGameMetadataProvider>());
    }

    [Fact]
    public async Task CapabilitiesReportRomDeliveryWithoutPreviews()
    {
        var body = await _player.GetFromJsonAsync<JsonElement>("/TorteVan/Games/Capabilities");
        Assert.True(body.GetProperty("romDelivery").GetBoolean());
        Assert.False(body.GetProperty("gameplayPreviews").GetBoolean());
    }

    [Fact]
    public async Task LibrariesListTheUsersLibraries()
    {
        var (libraryId, _) = await MarioLibrary();
        var body = await _player.GetFromJsonAsync<JsonElement>("/TorteVan/Games/Libraries");
        var library = body.GetProperty("libraries").EnumerateArray().Single(item => item.GetProperty("id").GetString() == libraryId);
        // The Mario library holds a single ROM, so its count is 1.
        Assert.Equal(1, library.GetProperty("gameCount").GetInt32());
    }

    [Fact]
    public async Task GamesFilterSearchAndPage()
    {
        var folder = host.Folder(("Tetris.gb", Roms.Body(512)), ("Kirby's Dream Land.gb", Roms.Body(512, 2)), ("Zebra.gb", Roms.Body(512, 3)));
        var libraryId = await host.AddScannedLibrary(new { name = "GB", systemId = "game-boy", path = folder });

        // The search is case-insensitive: "kirby" finds "Kirby's Dream Land".
        var search = await _player.GetFromJsonAsync<JsonElement>($"/TorteVan/Games/Games?libraryId={libraryId}&search=kirby");
        Assert.Equal("game-boy-kirbys-dream-land", search.GetProperty("items")[0].GetProperty("metadata").GetProperty("id").GetString());
        var page = await _player.GetFromJsonAsync<JsonElement>($"/TorteVan/Games/Games?libraryId={libraryId}&offset=1&limit=1");
        // The total counts every game in the library, not just the page: 3 here, while the page
        // holds 1.
        Assert.Equal(3, page.GetProperty("totalRecordCount").GetInt32());
        // In name order the games are Kirby's, Tetris, Zebra, so offset 1 with limit 1 lands on
        // Tetris.
        Assert.Equal("Tetris.gb", page.GetProperty("items").EnumerateArray().Single().GetProperty("fileName").GetString());
    }

    [Fact]
    public async Task GameReturnsItsMetadata()
    {
        var (_, gameId) = await MarioLibrary();
        var game = await Game(_player, gameId);
        Assert.Equal("Super Mario Bros.", game.GetProperty("metadata").GetProperty("title").GetString());
    }

    [Fact]
    public async Task StateKeepsFavoriteHiddenAndPlays()
    {
        var (_, gameId) = await MarioLibrary();
        await _player.PostAsJsonAsync($"/TorteVan/Games/Games/{gameId}/State", new { favorite = true, played = true });
        await _player.PostAsJsonAsync($"/TorteVan/Games/Games/{gameId}/State", new { hidden = true, played = true });
        var game = await Game(_player, gameId);
        // Played counts up on each post (two posts give 2). Favorite survives the second post,
        // which leaves it out.
        Assert.Equal((true, true, 2), (game.GetProperty("favorite").GetBoolean(), game.GetProperty("hidden").GetBoolean(), game.GetProperty("playCount").GetInt32()));
        // State is kept per user, so the player's favorite does not show for the admin.
        Assert.False((await Game(_admin, gameId)).GetProperty("favorite").GetBoolean());
    }

    [Fact]
    public async Task DownloadServesTheRomWholeAndInRanges()
    {
        var (_, gameId) = await MarioLibrary();
        var url = $"/TorteVan/Games/Games/{gameId}/File/Super%20Mario%20Bros.nes";
        // The file is served as stored, header included.
        Assert.Equal(Roms.HeaderedNes(Roms.Body(8192)), await _player.GetByteArrayAsync(url));
        using var range = new HttpRequestMessage(HttpMethod.Get, url) { Headers = { Range = new RangeHeaderValue(1, 3) } };
        var partial = await _player.SendAsync(range);
        Assert.Equal(HttpStatusCode.PartialContent, partial.StatusCode);
        // The range 1-3 is inclusive, so three bytes come back: bytes 1, 2 and 3 of the stored
        // file.
        Assert.Equal("ES\u001a"u8.ToArray(), await partial.Content.ReadAsByteArrayAsync());
        var head = await _player.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
        // The length is the 8192-byte body plus the 16-byte header, giving 8208.
        Assert.Equal(8208, head.Content.Headers.ContentLength);
    }

    [Fact]
    public async Task ArtworkServesTheCachedCover()
    {
        var (_, gameId) = await MarioLibrary();
        var coverUrl = (await Game(_player, gameId)).GetProperty("metadata").GetProperty("coverUrl").GetString();
        var response = await _player.GetAsync(coverUrl);
        Assert.Equal("image/png", response.Content.Headers.ContentType!.MediaType);
        // Only the leading eight bytes are checked, because the cached cover comes from the
        // catalog.
        Assert.Equal(Png[..8], (await response.Content.ReadAsByteArrayAsync())[..8]);
    }

    [Fact]
    public async Task AdminStatusShowsLibrariesAndTheLastScan()
    {
        var (libraryId, _) = await MarioLibrary();
        var body = await _admin.GetFromJsonAsync<JsonElement>("/TorteVan/Games/Admin/Status");
        Assert.Contains(libraryId, body.GetProperty("libraries").EnumerateArray().Select(item => item.GetProperty("id").GetString()));
        Assert.Equal(libraryId, body.GetProperty("scan").GetProperty("libraryId").GetString());
    }

    [Fact]
    public async Task DirectoriesListSubfoldersAndTheParent()
    {
        var folder = host.Folder();
        Directory.CreateDirectory(Path.Combine(folder, "snes"));
        var body = await _admin.GetFromJsonAsync<JsonElement>("/TorteVan/Games/Admin/Directories?path=" + Uri.EscapeDataString(folder));
        // The parent path is reported so the caller can move up a level.
        Assert.Equal(Path.GetDirectoryName(folder), body.GetProperty("parentPath").GetString());
        Assert.Equal("snes", body.GetProperty("directories").EnumerateArray().Single().GetProperty("name").GetString());
    }

    [Fact]
    public async Task AdminGamesListAndReturnGames()
    {
        var (libraryId, gameId) = await MarioLibrary();
        var list = await _admin.GetFromJsonAsync<JsonElement>($"/TorteVan/Games/Admin/Games?libraryId={libraryId}");
        Assert.Equal(gameId, list.GetProperty("items").EnumerateArray().Single().GetProperty("id").GetString());
        var game = await _admin.GetFromJsonAsync<JsonElement>($"/TorteVan/Games/Admin/Games/{gameId}");
        Assert.Equal("nes", game.GetProperty("game").GetProperty("systemId").GetString());
    }

    [Fact]
    public async Task AddLibraryStartsItsScan()
    {
        var folder = host.Folder(("Tetris (World).gb", Roms.Body(256)));
        var response = await _admin.PostAsJsonAsync("/TorteVan/Games/Admin/Libraries", new { name = "Handheld", systemId = "game-boy", path = folder });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        await host.WaitForScan();
        var libraryId = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        var games = await _player.GetFromJsonAsync<JsonElement>($"/TorteVan/Games/Games?libraryId={libraryId}");
        Assert.Equal("game-boy-tetris", games.GetProperty("items")[0].GetProperty("metadata").GetProperty("id").GetString());
    }

    [Fact]
    public async Task UpdateLibraryLimitedToOthersHidesItFromTheUser()
    {
        var (libraryId, gameId) = await MarioLibrary();
        var folder = host.Folder();
        // The update restricts the library to the admin and moves it to an empty folder.
        var response = await _admin.PutAsJsonAsync($"/TorteVan/Games/Admin/Libraries/{libraryId}", new { name = "Admin only", systemId = "nes", path = folder, allowedUserIds = new[] { PluginHost.AdminId } });
        Assert.Equal(folder, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("path").GetString());

        var libraries = await _player.GetFromJsonAsync<JsonElement>("/TorteVan/Games/Libraries");
        Assert.DoesNotContain(libraryId, libraries.GetProperty("libraries").EnumerateArray().Select(item => item.GetProperty("id").GetString()));
        var games = await _player.GetFromJsonAsync<JsonElement>($"/TorteVan/Games/Games?libraryId={libraryId}");
        // An unseen library yields an empty list rather than an error.
        Assert.Equal(0, games.GetProperty("totalRecordCount").GetInt32());
        // The hidden game answers 404, not 403, to the player, while the admin still gets it.
        Assert.Equal(HttpStatusCode.NotFound, (await _player.GetAsync($"/TorteVan/Games/Games/{gameId}")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await _admin.GetAsync($"/TorteVan/Games/Games/{gameId}")).StatusCode);
    }

    [Fact]
    public async Task DeleteLibraryDropsItsGamesAndArtwork()
    {
        var (libraryId, gameId) = await MarioLibrary();
        // The directory is taken before the delete, since the game record is gone afterwards.
        var artwork = host.Services.GetRequiredService<GameStore>().ArtworkDirectory(gameId);
        Assert.Equal(HttpStatusCode.NoContent, (await _admin.DeleteAsync($"/TorteVan/Games/Admin/Libraries/{libraryId}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _admin.GetAsync($"/TorteVan/Games/Admin/Games/{gameId}")).StatusCode);
        Assert.False(Directory.Exists(artwork));
    }

    [Fact]
    public async Task ScanPicksUpNewAndChangedFiles()
    {
        var (libraryId, gameId) = await MarioLibrary();
        var folder = (await _admin.GetFromJsonAsync<JsonElement>("/TorteVan/Games/Admin/Status")).GetProperty("libraries").EnumerateArray()
            .Single(item => item.GetProperty("id").GetString() == libraryId).GetProperty("path").GetString()!;
        File.WriteAllBytes(Path.Combine(folder, "Metroid.nes"), Roms.Body(1024));
        // New content is written under the existing Mario file name. The rescan re-matches it, yet
        // the game keeps its id.
        File.WriteAllBytes(Path.Combine(folder, "Super Mario Bros. (World).nes"), Roms.LanternKeeper);
        Assert.Equal(HttpStatusCode.Accepted, (await _admin.PostAsync($"/TorteVan/Games/Admin/Libraries/{libraryId}/Scan", null)).StatusCode);
        await host.WaitForScan();
        var games = await _admin.GetFromJsonAsync<JsonElement>($"/TorteVan/Games/Admin/Games?libraryId={libraryId}&search=metroid");
        Assert.Equal("nes-metroid", games.GetProperty("items")[0].GetProperty("metadata").GetProperty("id").GetString());
        Assert.Equal("nes-lantern-keeper", (await Game(_admin, gameId)).GetProperty("metadata").GetProperty("id").GetString());
    }

    [Fact]
    public async Task UpdateGameOverridesAndClearsFields()
    {
        var (_, gameId) = await MarioLibrary();
        await _admin.PutAsJsonAsync($"/TorteVan/Games/Admin/Games/{gameId}", new { title = "Mario Night", developer = "Me" });
        // A blank value clears the override, so the developer falls back to the catalog's value;
        // the title override stays.
        var response = await _admin.PutAsJsonAsync($"/TorteVan/Games/Admin/Games/{gameId}", new { title = "Mario Night", developer = " " });
        var metadata = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("game").GetProperty("metadata");
        Assert.Equal(("Mario Night", "Nintendo"), (metadata.GetProperty("title").GetString(), metadata.GetProperty("developer").GetString()));
        // The search spans all libraries, so the count of 1 depends on only this game carrying the
        // override title.
        Assert.Equal(1, (await _player.GetFromJsonAsync<JsonElement>("/TorteVan/Games/Games?search=Mario%20Night")).GetProperty("totalRecordCount").GetInt32());
    }

    [Fact]
    public async Task UploadedPrimaryCoverBecomesTheCover()
    {
        var (_, gameId) = await MarioLibrary();
        var response = await _admin.PostAsync($"/TorteVan/Games/Admin/Games/{gameId}/Artwork", Upload("box", "cover.png", Png));
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        var metadata = (await Game(_player, gameId)).GetProperty("metadata");
        // The upload is marked primary, and its Location becomes the game's cover URL.
        Assert.Equal(response.Headers.Location!.OriginalString, metadata.GetProperty("coverUrl").GetString());
        Assert.Equal(Png, await _player.GetByteArrayAsync(metadata.GetProperty("coverUrl").GetString()));
    }

    [Fact]
    public async Task DeleteArtworkRemovesItAndItsFile()
    {
        var (_, gameId) = await MarioLibrary();
        var artwork = (await Game(_admin, gameId)).GetProperty("metadata").GetProperty("artwork").EnumerateArray().Select(item => item.GetProperty("url").GetString()!).ToList();
        // The artwork id is the last segment of its URL.
        var id = artwork[0].Split('/')[^1];
        Assert.Equal(HttpStatusCode.NoContent, (await _admin.DeleteAsync($"/TorteVan/Games/Admin/Games/{gameId}/Artwork/{id}")).StatusCode);
        Assert.Equal(artwork.Count - 1, (await Game(_admin, gameId)).GetProperty("metadata").GetProperty("artwork").GetArrayLength());
        Assert.Equal(HttpStatusCode.NotFound, (await _admin.GetAsync(artwork[0])).StatusCode);
    }

    /// <summary>
    /// Always sends primary as true.
    /// </summary>
    internal static MultipartFormDataContent Upload(string kind, string fileName, byte[] content)
        => new() { { new ByteArrayContent(content), "file", fileName }, { new StringContent(kind), "kind" }, { new StringContent("true"), "primary" } };

    internal static async Task<JsonElement> Game(HttpClient client, string gameId)
        => (await client.GetFromJsonAsync<JsonElement>($"/TorteVan/Games/Games/{gameId}")).GetProperty("game");

    private Task<(string LibraryId, string GameId)> MarioLibrary()
        => host.ScannedGame("nes", "Super Mario Bros. (World).nes", Roms.HeaderedNes(Roms.Body(8192)));
}
