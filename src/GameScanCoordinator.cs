/*
 * Runs one library game scan at a time in the background and publishes its progress through a
 * shared status object. Start looks up the library, claims the single running slot under a lock,
 * then hands the scan to the thread pool. Progress reports, completion and failure each rewrite
 * that shared status under the same lock. Readers of Status only ever receive a copy taken while
 * the lock is held.
 */
using Microsoft.Extensions.Logging;

namespace Jellyfin.Plugin.BrileTra;

public sealed class GameScanCoordinator
{
    private readonly GameScanner _scanner;
    private readonly GameStore _store;
    private readonly ILogger<GameScanCoordinator> _logger;
    /// <summary>
    /// Guards every read and write of _status, so a reader never sees a status that is only partly
    /// updated.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Start replaces this with a new object for each run; every other write changes fields in
    /// place.
    /// </summary>
    private ScanStatus _status = new();

    public GameScanCoordinator(GameScanner scanner, GameStore store, ILogger<GameScanCoordinator> logger)
    {
        _scanner = scanner;
        _store = store;
        _logger = logger;
    }

    public ScanStatus Status
    {
        get
        {
            lock (_gate)
            {
                // A copy is returned so callers cannot change shared state, and the snapshot stays
                // consistent after the lock is released.
                return CloneStatus(_status);
            }
        }
    }

    public bool Start(string libraryId)
    {
        var library = _store.Library(libraryId);
        // An unknown library id returns false and leaves the current status untouched.
        if (library is null)
        {
            return false;
        }

        ScanStatus scan;
        lock (_gate)
        {
            // The check and the assignment below share one lock, so two concurrent Start calls
            // cannot both begin a scan.
            if (_status.Running)
            {
                return false;
            }

            // scan keeps a reference to this run's status object for the progress callback's
            // Running check.
            _status = scan = new ScanStatus
            {
                Running = true,
                LibraryId = library.Id,
                LibraryName = library.Name,
                Stage = "Starting",
                StartedAt = DateTimeOffset.UtcNow
            };
        }

        // The task is not awaited: Start returns true once the scan is queued, and its outcome is
        // seen only through Status.
        _ = Task.Run(async () =>
        {
            try
            {
                // Progress may invoke this callback after the scan returns; a report that arrives
                // once this scan has finished changes nothing.
                var progress = new Progress<ScanProgress>(value =>
                {
                    lock (_gate)
                    {
                        if (!scan.Running)
                        {
                            return;
                        }

                        _status.Scanned = value.Scanned;
                        _status.Matched = value.Matched;
                        _status.Total = value.Total;
                        _status.Stage = value.Stage;
                    }
                });
                var result = await _scanner.ScanAsync(library.Id, progress, CancellationToken.None).ConfigureAwait(false);
                // The scan's final counts overwrite whatever the last progress report set.
                lock (_gate)
                {
                    _status.Running = false;
                    _status.Scanned = result.Scanned;
                    _status.Matched = result.Matched;
                    _status.Total = result.Scanned;
                    _status.Stage = "Complete";
                    _status.CompletedAt = DateTimeOffset.UtcNow;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "TorteVan game scan failed for library {LibraryId}", library.Id);
                // The error is recorded on the library in the store as well as in the log, before
                // the status is marked failed.
                _store.SetLibraryError(library.Id, ex.Message);
                lock (_gate)
                {
                    // Clearing Running lets a later Start proceed; Scanned and Matched keep the
                    // last reported values.
                    _status.Running = false;
                    _status.Error = ex.Message;
                    _status.Stage = "Failed";
                    _status.CompletedAt = DateTimeOffset.UtcNow;
                }
            }
        });

        return true;
    }

    /// <summary>
    /// Copies each field individually, so any property added to ScanStatus must also be added here
    /// or snapshots will drop it.
    /// </summary>
    private static ScanStatus CloneStatus(ScanStatus value)
    {
        return new ScanStatus
        {
            Running = value.Running,
            LibraryId = value.LibraryId,
            LibraryName = value.LibraryName,
            Scanned = value.Scanned,
            Matched = value.Matched,
            Total = value.Total,
            Stage = value.Stage,
            Error = value.Error,
            StartedAt = value.StartedAt,
            CompletedAt = value.CompletedAt
        };
    }
}
