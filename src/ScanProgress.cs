/*
 * Records of scan counts, where ScanProgress also carries a total and a stage label.
 */
namespace Jellyfin.Plugin.BrileTra;

public sealed record ScanProgress(int Scanned, int Matched, int Total, string Stage);
public sealed record ScanResult(int Scanned, int Matched);
