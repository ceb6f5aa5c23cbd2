/*
 * Value-equal record holding three checksum strings, a byte size and an optional hash that
 * defaults to null.
 */
namespace Jellyfin.Plugin.BrileTra;

public sealed record RomFingerprint(
    string Crc32,
    string Md5,
    string Sha1,
    long SizeBytes,
    string? RetroAchievementsHash = null);
