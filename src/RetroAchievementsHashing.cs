/*
 * Feeds ROM data into an incremental hash using per-system rules. Supports decides which system
 * ids and extensions are hashable. PrefixLength sizes a leading block that AppendPrefix hashes
 * after removing any recognised header; for arcade, AppendPrefix hashes only the file name.
 * Remaining data goes through AppendBody, or through AppendByteSwapped with a pending buffer of
 * SwapWidth bytes, and FlushByteSwapped writes out the leftover bytes. The methods hold no state,
 * so the caller carries the hash, the pending buffer and its count between calls.
 */
using System.Security.Cryptography;
using System.Text;

namespace Jellyfin.Plugin.BrileTra;

internal static class RetroAchievementsHashing
{
    /// <summary>
    /// Systems that none of the other methods single out: no prefix, no header stripping, no
    /// swapping.
    /// </summary>
    private static readonly HashSet<string> WholeFileSystems = new(StringComparer.OrdinalIgnoreCase)
    {
        "atari-2600", "atari-jaguar", "colecovision", "fairchild-channel-f", "game-boy",
        "game-boy-advance", "game-boy-color", "genesis", "master-system", "game-gear",
        "gce-vectrex", "intellivision", "magnavox-odyssey-2", "neo-geo-pocket",
        "sega-32x", "sega-sg-1000", "wonderswan", "nintendo-pokemon-mini", "nintendo-virtual-boy"
    };

    public static bool Supports(string systemId, string extension)
    {
        if (string.IsNullOrWhiteSpace(systemId))
        {
            return false;
        }

        // Because && binds tighter than ||, n64 passes only with a z64, v64 or n64 extension, with
        // or without a leading dot, while each other listed id passes with any extension.
        return WholeFileSystems.Contains(systemId)
            || systemId.Equals("n64", StringComparison.OrdinalIgnoreCase) && extension.TrimStart('.').Equals("z64", StringComparison.OrdinalIgnoreCase) ||
               systemId.Equals("n64", StringComparison.OrdinalIgnoreCase) && extension.TrimStart('.').Equals("v64", StringComparison.OrdinalIgnoreCase) ||
               systemId.Equals("n64", StringComparison.OrdinalIgnoreCase) && extension.TrimStart('.').Equals("n64", StringComparison.OrdinalIgnoreCase) ||
               systemId.Equals("nes", StringComparison.OrdinalIgnoreCase) ||
               systemId.Equals("nintendo-famicom", StringComparison.OrdinalIgnoreCase) ||
               systemId.Equals("nintendo-famicom-disk-system", StringComparison.OrdinalIgnoreCase) ||
               systemId.Equals("snes", StringComparison.OrdinalIgnoreCase) ||
               systemId.Equals("nintendo-satellaview", StringComparison.OrdinalIgnoreCase) ||
               systemId.Equals("nintendo-sufami-turbo", StringComparison.OrdinalIgnoreCase) ||
               systemId.Equals("atari-7800", StringComparison.OrdinalIgnoreCase) ||
               systemId.Equals("atari-lynx", StringComparison.OrdinalIgnoreCase) ||
               systemId.Equals("nec-pc-engine", StringComparison.OrdinalIgnoreCase) ||
               systemId.Equals("turbografx-16", StringComparison.OrdinalIgnoreCase) ||
               systemId.Equals("arcade", StringComparison.OrdinalIgnoreCase);
    }

    public static int SwapWidth(string systemId, string extension)
    {
        if (!string.Equals(systemId, "n64", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        // A width of 1 means bytes stay in order; with 2, bytes 1 2 3 4 become 2 1 4 3; with 4
        // they become 4 3 2 1.
        return extension.TrimStart('.').ToLowerInvariant() switch
        {
            "v64" => 2,
            "n64" => 4,
            _ => 1
        };
    }

    public static int PrefixLength(string systemId, long contentLength)
    {
        if (systemId is null)
        {
            return 0;
        }

        // These sizes set how much leading data is handed to AppendPrefix; an id with no rule gets
        // 0.
        if (systemId.Equals("nes", StringComparison.OrdinalIgnoreCase) ||
            systemId.Equals("nintendo-famicom", StringComparison.OrdinalIgnoreCase) ||
            systemId.Equals("nintendo-famicom-disk-system", StringComparison.OrdinalIgnoreCase))
        {
            return 16;
        }

        if (systemId.Equals("atari-7800", StringComparison.OrdinalIgnoreCase))
        {
            return 128;
        }

        if (systemId.Equals("atari-lynx", StringComparison.OrdinalIgnoreCase))
        {
            return 64;
        }

        // For example, 262656 % 131072 is 512, so 512 is returned; a length of 262144 leaves 0 and
        // falls through.
        if ((systemId.Equals("nec-pc-engine", StringComparison.OrdinalIgnoreCase) ||
             systemId.Equals("turbografx-16", StringComparison.OrdinalIgnoreCase)) &&
            contentLength % 131072 == 512)
        {
            return 512;
        }

        // For example, 524800 % 8192 is 512, so 512 is returned.
        if ((systemId.Equals("snes", StringComparison.OrdinalIgnoreCase) ||
             systemId.Equals("nintendo-satellaview", StringComparison.OrdinalIgnoreCase) ||
             systemId.Equals("nintendo-sufami-turbo", StringComparison.OrdinalIgnoreCase)) &&
            contentLength % 8192 == 512)
        {
            return 512;
        }

        return 0;
    }

    public static void AppendPrefix(IncrementalHash hash, string systemId, string fileName, long contentLength, ReadOnlySpan<byte> prefix)
    {
        if (systemId.Equals("arcade", StringComparison.OrdinalIgnoreCase))
        {
            hash.AppendData(Encoding.UTF8.GetBytes(Path.GetFileNameWithoutExtension(fileName)));
            return;
        }

        // Stays 0 when no rule matches, so the whole prefix is hashed.
        var headerLength = 0;
        // Signature-based rules strip a header only when the prefix is long enough and its leading
        // bytes match; otherwise the prefix is hashed in full.
        if ((systemId.Equals("nes", StringComparison.OrdinalIgnoreCase) ||
             systemId.Equals("nintendo-famicom", StringComparison.OrdinalIgnoreCase)) && prefix.Length >= 4 &&
             prefix[..4].SequenceEqual(new byte[] { 0x4E, 0x45, 0x53, 0x1A }))
        {
            headerLength = 16;
        }
        else if (systemId.Equals("nintendo-famicom-disk-system", StringComparison.OrdinalIgnoreCase) &&
            prefix.Length >= 4 && prefix[..4].SequenceEqual(new byte[] { 0x46, 0x44, 0x53, 0x1A }))
        {
            headerLength = 16;
        }
        else if (systemId.Equals("atari-7800", StringComparison.OrdinalIgnoreCase) &&
            prefix.Length >= 10 && prefix[..10].SequenceEqual(new byte[] { 0x01, 0x41, 0x54, 0x41, 0x52, 0x49, 0x37, 0x38, 0x30, 0x30 }))
        {
            headerLength = 128;
        }
        else if (systemId.Equals("atari-lynx", StringComparison.OrdinalIgnoreCase) &&
            prefix.Length >= 5 && prefix[..5].SequenceEqual(new byte[] { 0x4C, 0x59, 0x4E, 0x58, 0x00 }))
        {
            headerLength = 64;
        }
        else if ((systemId.Equals("nec-pc-engine", StringComparison.OrdinalIgnoreCase) ||
                  systemId.Equals("turbografx-16", StringComparison.OrdinalIgnoreCase)) &&
                 contentLength % 131072 == 512)
        {
            headerLength = 512;
        }
        else if ((systemId.Equals("snes", StringComparison.OrdinalIgnoreCase) ||
                  systemId.Equals("nintendo-satellaview", StringComparison.OrdinalIgnoreCase) ||
                  systemId.Equals("nintendo-sufami-turbo", StringComparison.OrdinalIgnoreCase)) &&
                 contentLength % 8192 == 512)
        {
            headerLength = 512;
        }

        // If the prefix is no longer than the header, nothing is appended; for example, a 16-byte
        // prefix with a 16-byte header adds nothing.
        if (headerLength < prefix.Length)
        {
            hash.AppendData(prefix[headerLength..]);
        }
    }

    public static void AppendByteSwapped(IncrementalHash hash, ReadOnlySpan<byte> data, byte[] pending, ref int pendingCount)
    {
        // Sized for the complete groups that leftover and new bytes can form: with width 4, three
        // pending bytes and six new ones give (9/4)*4 = 8 bytes, that is two groups, with one byte
        // left pending.
        var result = new byte[((pendingCount + data.Length) / pending.Length) * pending.Length];
        var resultCount = 0;
        foreach (var value in data)
        {
            // Groups can span chunk boundaries because pending and pendingCount persist between
            // calls; the caller must pass the same array and counter each time.
            pending[pendingCount++] = value;
            if (pendingCount != pending.Length)
            {
                continue;
            }

            // Each full group is written in reverse order.
            for (var index = pending.Length - 1; index >= 0; index--)
            {
                result[resultCount++] = pending[index];
            }

            pendingCount = 0;
        }

        if (resultCount > 0)
        {
            hash.AppendData(result.AsSpan(0, resultCount));
        }
    }

    public static void FlushByteSwapped(IncrementalHash hash, byte[] pending, ref int pendingCount)
    {
        // Fewer than pending.Length bytes remain, and SwapWidth never returns more than 4, so four
        // bytes are enough.
        Span<byte> swapped = stackalloc byte[4];
        var resultCount = 0;
        // A short tail is reversed as it stands; for example, leftover 1 2 3 is hashed as 3 2 1.
        for (var index = pendingCount - 1; index >= 0; index--)
        {
            swapped[resultCount++] = pending[index];
        }
        if (resultCount > 0)
        {
            hash.AppendData(swapped[..resultCount]);
        }

        // Resetting the count lets the same buffer be reused for the next file.
        pendingCount = 0;
    }

    public static void AppendBody(IncrementalHash hash, string systemId, string fileName, ReadOnlySpan<byte> data)
    {
        // Arcade content never reaches the hash; only the name from AppendPrefix counts.
        if (!systemId.Equals("arcade", StringComparison.OrdinalIgnoreCase))
        {
            hash.AppendData(data);
        }
    }
}
