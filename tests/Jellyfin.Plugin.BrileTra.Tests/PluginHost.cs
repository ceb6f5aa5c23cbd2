using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using TorteVan.Catalog;

namespace Jellyfin.Plugin.BrileTra.Tests;

/// <summary>The catalog stand-in on loopback and the plug-in in the Jellyfin host stand-in, pointed at it.</summary>
public sealed class PluginHost : IAsyncLifetime
{
    public const string AdminToken = "admin-token";
    public const string PlayerToken = "player-token";
    /// <summary>
    /// Listed in allowedUserIds to restrict a library to the admin.
    /// </summary>
    public static readonly Guid AdminId = Guid.Parse("6c0a3b5e-1f2d-4c8a-9e7b-5a4d3c2b1a01");

    /// <summary>
    /// Every test folder and the host data live under this root, which DisposeAsync deletes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("tortevan-").FullName;
    private WebApplication? _catalog;

    public WebApplicationFactory<Program> Factory { get; private set; } = null!;

    public IServiceProvider Services => Factory.Services;

    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port; the bound URL is read back on the next lines.
        _catalog = CatalogApp.Build(["--urls", "http://127.0.0.1:0"]);
        await _catalog.StartAsync();
        var catalogUrl = _catalog.Urls.First();
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder
            .UseSetting("Host:DataPath", Path.Combine(_root, "jellyfin"))
            .UseSetting("Host:CatalogUrl", catalogUrl));
        // Touching Server builds and starts the host here, instead of in whichever test first
        // sends a request.
        _ = Factory.Server;
    }

    public async Task DisposeAsync()
    {
        // The host is disposed before the catalog, and the root is deleted only once both have
        // stopped.
        await Factory.DisposeAsync();
        await _catalog!.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    public SupporterLinks SupporterLinks => _catalog!.Services.GetRequiredService<SupporterLinks>();

    /// <summary>
    /// Defaults to the player. Passing null sends no token at all.
    /// </summary>
    public HttpClient Client(string? token = PlayerToken)
    {
        var client = Factory.CreateClient();
        if (token is not null)
        {
            client.DefaultRequestHeaders.Add("X-Emby-Token", token);
        }

        return client;
    }

    /// <summary>Writes the files into a new folder.</summary>
    public string Folder(params (string Name, byte[] Content)[] files)
    {
        // A fresh GUID name keeps folders apart across tests that share the root.
        var folder = Directory.CreateDirectory(Path.Combine(_root, Guid.NewGuid().ToString("N"))).FullName;
        foreach (var (name, content) in files)
        {
            File.WriteAllBytes(Path.Combine(folder, name), content);
        }

        return folder;
    }

    /// <summary>Adds a library over HTTP and waits for the scan it starts.</summary>
    public async Task<string> AddScannedLibrary(object request)
    {
        using var admin = Client(AdminToken);
        var response = await admin.PostAsJsonAsync("/TorteVan/Games/Admin/Libraries", request);
        response.EnsureSuccessStatusCode();
        // The scan is awaited before the library is returned, so callers see its games.
        await WaitForScan();
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
    }

    /// <summary>Adds a library of one ROM, waits for its scan and gives the game.</summary>
    public async Task<(string LibraryId, string GameId)> ScannedGame(string systemId, string fileName, byte[] content)
    {
        var libraryId = await AddScannedLibrary(new { name = systemId + " games", systemId, path = Folder((fileName, content)) });
        // The library holds one file, so exactly one game is expected.
        return (libraryId, Services.GetRequiredService<GameStore>().Games(libraryId).Single().Id);
    }

    /// <summary>
    /// Polls every 20 ms until the coordinator reports no scan running, whichever library that scan
    /// belongs to.
    /// </summary>
    public async Task WaitForScan()
    {
        var coordinator = Services.GetRequiredService<GameScanCoordinator>();
        while (coordinator.Status.Running)
        {
            await Task.Delay(20);
        }
    }
}

/// <summary>
/// One PluginHost is shared by every test class in the "host" collection. xUnit runs those classes
/// one after another.
/// </summary>
[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<PluginHost>;
