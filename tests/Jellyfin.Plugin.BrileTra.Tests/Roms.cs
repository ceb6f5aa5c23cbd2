using System.IO.Compression;

namespace Jellyfin.Plugin.BrileTra.Tests;

/// <summary>ROM contents the tests write.</summary>
public static class Roms
{
    /// <summary>The body whose hashes the catalog stand-in lists for "Lantern Keeper".</summary>
    public static byte[] LanternKeeper => Enumerable.Range(0, 4096).Select(index => (byte)(index * 7)).ToArray();

    public static byte[] Body(int length, int seed = 1) => Enumerable.Range(0, length).Select(index => (byte)(index * seed + index / 256)).ToArray();

    /// <summary>An iNES dump: the 16-byte header, then the body.</summary>
    public static byte[] HeaderedNes(byte[] body) => [0x4E, 0x45, 0x53, 0x1A, 2, 1, .. new byte[10], .. body];

    public static byte[] Zip(string entryName, byte[] content)
    {
        using var output = new MemoryStream();
        using (var archive = new ZipArchive(output, ZipArchiveMode.Create))
        {
            using var entry = archive.CreateEntry(entryName).Open();
            entry.Write(content);
        }

        return output.ToArray();
    }
}
