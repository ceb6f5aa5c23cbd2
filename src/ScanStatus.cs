/*
 * Plain record of a library scan's progress and outcome, holding counts, stage, error and times;
 * it has no logic of its own.
 */
namespace Jellyfin.Plugin.BrileTra;

/// <summary>State of the current or last library scan.</summary>
public sealed class ScanStatus
{
    public bool Running { get; set; }

    public string? LibraryId { get; set; }

    public string? LibraryName { get; set; }

    public int Scanned { get; set; }

    public int Matched { get; set; }

    public int Total { get; set; }

    public string? Stage { get; set; }

    public string? Error { get; set; }

    public DateTimeOffset? StartedAt { get; set; }

    public DateTimeOffset? CompletedAt { get; set; }
}
