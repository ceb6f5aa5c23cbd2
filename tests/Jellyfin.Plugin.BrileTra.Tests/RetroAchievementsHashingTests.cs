using System.Security.Cryptography;

namespace Jellyfin.Plugin.BrileTra.Tests;

public sealed class RetroAchievementsHashingTests
{
    [Fact]
    public async Task HeaderedNesDumpHashesAsItsHeaderlessBody()
    {
        var body = Roms.Body(40_000);
        var headered = await Fingerprint("nes", "game.nes", Roms.HeaderedNes(body));
        var headerless = await Fingerprint("nes", "game.nes", body);

        // The RetroAchievements hash is the MD5 of the body without its header.
        Assert.Equal(Convert.ToHexString(MD5.HashData(body)).ToLowerInvariant(), headered.RetroAchievementsHash);
        Assert.Equal(headerless.RetroAchievementsHash, headered.RetroAchievementsHash);
        // The plain MD5 covers the whole file, so header and no header differ.
        Assert.NotEqual(headerless.Md5, headered.Md5);
    }

    [Fact]
    public async Task ByteSwappedN64DumpsHashAsTheSameZ64()
    {
        // 300_002 is not a multiple of 4, so the last word-swapped chunk holds only two bytes.
        var z64 = Roms.Body(300_002);
        // The v64 layout swaps each byte pair; the n64 layout below reverses each 4-byte word.
        var v64 = z64.Chunk(2).SelectMany(pair => pair.Reverse()).ToArray();
        var n64 = z64.Chunk(4).SelectMany(word => word.Reverse()).ToArray();
        var expected = Convert.ToHexString(MD5.HashData(z64)).ToLowerInvariant();

        Assert.Equal(expected, (await Fingerprint("n64", "game.z64", z64)).RetroAchievementsHash);
        Assert.Equal(expected, (await Fingerprint("n64", "game.v64", v64)).RetroAchievementsHash);
        Assert.Equal(expected, (await Fingerprint("n64", "game.n64", n64)).RetroAchievementsHash);
    }

    private static async Task<RomFingerprint> Fingerprint(string systemId, string fileName, byte[] content)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, fileName);
        await File.WriteAllBytesAsync(path, content);
        // The extension is passed without its dot.
        var extensions = new HashSet<string> { Path.GetExtension(fileName).TrimStart('.') };
        return (await GameScanner.FingerprintAsync(path, extensions, CancellationToken.None, systemId))!;
    }
}
