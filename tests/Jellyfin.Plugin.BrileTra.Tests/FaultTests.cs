using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Jellyfin.Plugin.BrileTra.Tests;

/// <summary>The two faults that comments of the first commit told of.</summary>
[Collection("host")]
public sealed class FaultTests(PluginHost host)
{
    [Fact]
    public async Task LateProgressReportsLeaveTheFinalStatus()
    {
        var folder = host.Folder(Enumerable.Range(0, 30).Select(index => ($"Unknown {index}.gb", Roms.Body(256, index))).ToArray());
        var library = host.Services.GetRequiredService<GameStore>().AddLibrary(new AddGameLibraryRequest { Name = "GB", SystemId = "game-boy", Path = folder });
        var coordinator = host.Services.GetRequiredService<GameScanCoordinator>();
        for (var run = 0; run < 20; run++)
        {
            Assert.True(coordinator.Start(library.Id));
            await host.WaitForScan();
            await Task.Delay(5);
            var status = coordinator.Status;
            Assert.Equal(("Complete", 30, 30), (status.Stage, status.Scanned, status.Total));
        }
    }

    [Fact]
    public async Task AnUnmatchedGamesUploadedArtworkShowsInItsMetadata()
    {
        var (_, gameId) = await host.ScannedGame("nes", "qqqq-xyz.nes", Roms.Body(900, 5));
        using var admin = host.Client(PluginHost.AdminToken);
        var upload = await admin.PostAsync($"/TorteVan/Games/Admin/Games/{gameId}/Artwork", JobTests.Upload("cover", "cover.gif", "GIF89a\u0001\u0000"u8.ToArray()));
        Assert.Equal(HttpStatusCode.Created, upload.StatusCode);

        var metadata = (await JobTests.Game(admin, gameId)).GetProperty("metadata");
        Assert.Equal(JsonValueKind.Null, metadata.GetProperty("matchMethod").ValueKind);
        Assert.Equal(upload.Headers.Location!.OriginalString, metadata.GetProperty("coverUrl").GetString());
        Assert.Equal("cover", metadata.GetProperty("artwork").EnumerateArray().Single().GetProperty("kind").GetString());
    }
}
