/*
 * Keeps a persisted list of Android operations behind one lock and hands callers copies, so the
 * stored objects change only through this class. The constructor loads the saved state. It then
 * turns operations still marked Running into interrupted failures and deletes cache folders that
 * do not belong to a listed operation. After that, callers read through the query methods and
 * write back through Save, Cancel and MarkInterruptionNoticeShown. Each write path updates the
 * in-memory list and writes the whole state to the store, except Save when persist is false. Each
 * operation's cache folder sits under the app cache and is named by its id in "N" format.
 */
using Android.Content;

namespace LockBox.Android;

internal sealed class OperationRepository
{
    private readonly SecureJsonStore<OperationState> _store;
    private readonly string _operationsCacheRoot;
    private readonly OperationState _state;
    /// <summary>
    /// Guards _state; every query and mutation takes it, so store writes always see a consistent
    /// list.
    /// </summary>
    private readonly object _sync = new();

    public OperationRepository(Context context)
    {
        _store = new SecureJsonStore<OperationState>(context, "operations.secure", "LockBox.Android.Operations.v1");
        _operationsCacheRoot = Path.Combine(context.CacheDir!.AbsolutePath, "operations");
        _state = _store.Read();
        // Runs before pruning, and any operation still Running at load is treated as interrupted
        // rather than resumed.
        RecoverInterruptedOperations();
        PruneOrphanedCacheDirectories();
    }

    public IReadOnlyList<AndroidOperation> All()
    {
        lock (_sync)
        {
            return _state.Operations
                .OrderByDescending(static operation => operation.CreatedAt)
                .Select(static operation => operation.Copy())
                .ToList();
        }
    }

    public AndroidOperation? Find(Guid id)
    {
        lock (_sync) return _state.Operations.FirstOrDefault(operation => operation.Id == id)?.Copy();
    }

    /// <summary>
    /// Oldest queued operation first, so queued work is taken in creation order.
    /// </summary>
    public AndroidOperation? NextQueued()
    {
        lock (_sync)
        {
            return _state.Operations
                .Where(static operation => operation.Status == AndroidOperationStatus.Queued)
                .OrderBy(static operation => operation.CreatedAt)
                .FirstOrDefault()?.Copy();
        }
    }

    public IReadOnlyList<AndroidOperation> InterruptedForNotification()
    {
        lock (_sync)
        {
            return _state.Operations
                .Where(static operation => operation.WasInterrupted && !operation.InterruptionNoticeShown)
                .Select(static operation => operation.Copy())
                .ToList();
        }
    }

    /// <summary>
    /// Only operations left flagged by recovery that still hold terminal inputs; those with the
    /// flag but no inputs are not returned.
    /// </summary>
    public IReadOnlyList<AndroidOperation> PendingRecovery()
    {
        lock (_sync)
        {
            return _state.Operations
                .Where(static operation => operation.RecoveryCleanupPending && operation.ContainsTerminalInputs())
                .Select(static operation => operation.Copy())
                .ToList();
        }
    }

    public void MarkInterruptionNoticeShown(IEnumerable<Guid> operationIds)
    {
        // Materialized before locking, which also collapses duplicate ids; the state is written
        // even when no id matches.
        var ids = operationIds.ToHashSet();
        lock (_sync)
        {
            foreach (var operation in _state.Operations.Where(operation => ids.Contains(operation.Id)))
            {
                operation.InterruptionNoticeShown = true;
            }

            _store.Write(_state);
        }
    }

    public void Save(AndroidOperation operation, bool persist = true)
    {
        List<Guid> prunedIds;
        lock (_sync)
        {
            // Upsert by id; storing a copy keeps the caller's later edits to its own object out of
            // the saved state.
            var index = _state.Operations.FindIndex(item => item.Id == operation.Id);
            if (index < 0)
            {
                _state.Operations.Add(operation.Copy());
            }
            else
            {
                _state.Operations[index] = operation.Copy();
            }

            // Keeps only the 100 newest by CreatedAt; with 101 entries, the oldest id lands in
            // prunedIds and its cache folder is deleted after the lock is released.
            var ordered = _state.Operations.OrderByDescending(item => item.CreatedAt).ToList();
            prunedIds = ordered.Skip(100).Select(item => item.Id).ToList();
            _state.Operations = ordered.Take(100).ToList();
            // With persist false the change lives only in memory until a later write stores the
            // whole state.
            if (persist)
            {
                _store.Write(_state);
            }
        }

        foreach (var prunedId in prunedIds)
        {
            TryDeleteCacheDirectory(prunedId);
        }
    }

    public void Cancel(Guid id)
    {
        lock (_sync)
        {
            var operation = _state.Operations.FirstOrDefault(item => item.Id == id);
            // Unknown ids are ignored; a known operation is cancelled whatever its current status.
            if (operation is null) return;

            operation.Status = AndroidOperationStatus.Cancelled;
            operation.FinishedAt = DateTimeOffset.Now;
            operation.Message = Localizer.Translate("AndroidOperationCancelled");
            operation.ClearTerminalInputs();
            _store.Write(_state);
        }
    }

    private void RecoverInterruptedOperations()
    {
        lock (_sync)
        {
            var changed = false;
            foreach (var operation in _state.Operations)
            {
                // Flags the failure for a user notice and for later cleanup through
                // PendingRecovery.
                if (operation.Status == AndroidOperationStatus.Running)
                {
                    operation.Status = AndroidOperationStatus.Failed;
                    operation.Message = Localizer.Translate("InterruptedOperationMessage");
                    operation.Error = operation.Message;
                    operation.FinishedAt = DateTimeOffset.Now;
                    operation.WasInterrupted = true;
                    operation.InterruptionNoticeShown = false;
                    operation.RecoveryCleanupPending = true;
                    changed = true;
                    continue;
                }

                // Finished operations not awaiting recovery get their leftover inputs cleared;
                // interrupted ones keep theirs for recovery.
                if ((operation.Status is AndroidOperationStatus.Completed or AndroidOperationStatus.Failed or AndroidOperationStatus.Cancelled) &&
                    !operation.WasInterrupted &&
                    !operation.RecoveryCleanupPending &&
                    operation.ContainsTerminalInputs())
                {
                    operation.ClearTerminalInputs();
                    changed = true;
                }
            }

            // Skips the store write when nothing changed.
            if (changed)
            {
                _store.Write(_state);
            }
        }
    }

    private void PruneOrphanedCacheDirectories()
    {
        if (!Directory.Exists(_operationsCacheRoot)) return;

        HashSet<Guid> liveIds;
        lock (_sync) liveIds = _state.Operations.Select(static operation => operation.Id).ToHashSet();

        foreach (var directory in Directory.EnumerateDirectories(_operationsCacheRoot))
        {
            // Deletes folders whose names are not 32-digit "N" GUIDs or whose id is no longer
            // listed.
            if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out var id) || !liveIds.Contains(id))
            {
                TryDeleteDirectory(directory);
            }
        }
    }

    private void TryDeleteCacheDirectory(Guid operationId)
    {
        TryDeleteDirectory(Path.Combine(_operationsCacheRoot, operationId.ToString("N")));
    }

    /// <summary>
    /// Recursive delete that swallows every exception, so a failed cleanup never reaches the
    /// caller.
    /// </summary>
    internal static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
        }
        catch
        {
            // Best-effort cleanup.
        }
    }

    private sealed class OperationState
    {
        public List<AndroidOperation> Operations { get; set; } = new();
    }
}
