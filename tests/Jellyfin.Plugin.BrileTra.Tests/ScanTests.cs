/*
 * Scans one NES library of four files directly through GameStore and GameScanCoordinator and
 * checks how each file ends up: matched by title, matched by hash, read from inside a zip, or left
 * unmatched, along with its hashes and the artwork cached on disk. A second test reads the console
 * list over HTTP.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace Jellyfin.Plugin.BrileTra.Tests;

[Collection("host")]
public sealed class ScanTests(PluginHost host)
{
    [Fact]
    public async Task ScanMatchesByTitleAndHashFingerprintsAndCachesArtwork()
    {
        var marioBody = Roms.Body(8192);
        var metroid = Roms.HeaderedNes(Roms.Body(4096, 3));
        var unknown = Roms.Body(900, 5);
        // dump-0412's name gives no title, so its match can only come from the LanternKeeper body
        // the catalog lists by hash.
        var folder = host.Folder(
            ("Super Mario Bros. (World).nes", Roms.HeaderedNes(marioBody)),
            ("dump-0412.nes", Roms.LanternKeeper),
            ("Metroid (USA).zip", Roms.Zip("Metroid (USA).nes", metroid)),
            ("qqqq-xyz.nes", unknown));
        var store = host.Services.GetRequiredService<GameStore>();
        var coordinator = host.Services.GetRequiredService<GameScanCoordinator>();
        var library = store.AddLibrary(new AddGameLibraryRequest { Name = "NES", SystemId = "nes", Path = folder });

        Assert.True(coordinator.Start(library.Id));
        await host.WaitForScan();

        var games = store.Games(library.Id).ToDictionary(game => game.FileName);
        var mario = games["Super Mario Bros. (World).nes"];
        Assert.Equal(("nes-super-mario-bros", "fuzzy-title"), (mario.Metadata!.Id, mario.Metadata.MatchMethod));
        // RetroAchievementsHash is taken over the body with the 16-byte header cut off, while Sha1
        // covers the whole file.
        Assert.Equal(Hex(MD5.HashData(marioBody)), mario.RetroAchievementsHash);
        Assert.Equal(Hex(SHA1.HashData(Roms.HeaderedNes(marioBody))), mario.Sha1);
        // Only artwork names whose files exist in the game's artwork folder are counted, in sorted
        // order, so a record without a cached file fails the test.
        Assert.Equal(
            ["backdrop-1.png", "cover-1.png", "screenshot-1.png"],
            mario.Artwork.Select(item => item.FileName).Where(name => File.Exists(Path.Combine(store.ArtworkDirectory(mario.Id), name))).Order());
        var lantern = games["dump-0412.nes"];
        Assert.Equal(("nes-lantern-keeper", "hash"), (lantern.Metadata!.Id, lantern.Metadata.MatchMethod));
        var zipped = games["Metroid (USA).zip"];
        Assert.Equal("nes-metroid", zipped.Metadata!.Id);
        // For the zip, both hashes come from the inner .nes entry, not the archive: SHA-1 over the
        // whole entry, MD5 over it from byte 16 on.
        Assert.Equal((Hex(SHA1.HashData(metroid)), Hex(MD5.HashData(metroid[16..]))), (zipped.Sha1, zipped.RetroAchievementsHash));
        var nothing = games["qqqq-xyz.nes"];
        Assert.Null(nothing.Metadata);
        Assert.Equal((Hex(SHA1.HashData(unknown)), 900L), (nothing.Sha1, nothing.ContentSize));
        Assert.NotNull(store.Library(library.Id)!.LastScannedAt);
    }

    [Fact]
    public async Task SystemsListsTheCatalogsConsoles()
    {
        using var client = host.Client();
        var body = await client.GetFromJsonAsync<JsonElement>("/TorteVan/Games/Systems");
        var nes = body.GetProperty("systems").EnumerateArray().Single(item => item.GetProperty("id").GetString() == "nes");
        Assert.Contains("zip", nes.GetProperty("extensions").EnumerateArray().Select(item => item.GetString()));
    }

    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
