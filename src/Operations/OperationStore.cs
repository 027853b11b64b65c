/*
 * Keeps a list of Android operations in memory and persists it through SecureStore, saving the
 * whole list after each change. Every read and write of the list happens under _gate, and readers
 * get copies so they can't alter the shared state. The constructor loads the saved state, runs
 * interrupted-operation recovery, and then deletes cache subdirectories whose names match no
 * stored operation.
 */
using Android.Content;
using LockBox;
using LockBox.Android;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Operations;

internal sealed partial class OperationStore
{
    private readonly SecureStore<OperationState> _store;
    private readonly object _gate = new();
    private readonly string _operationsDirectory;
    /// <summary>
    /// The one in-memory state for this store; every access locks _gate, and each change writes the
    /// whole object back through _store.
    /// </summary>
    private readonly OperationState _model;

    public OperationStore(Context context)
    {
        _store = new SecureStore<OperationState>(context, "operations.secure", "LockBox.Android.Operations.v1");
        _operationsDirectory = Path.Combine(context.CacheDir!.AbsolutePath, "operations");
        _model = _store.Load();
        // Recovery runs before the directory cleanup, so the cleanup sees the operation list as
        // recovery left it.
        RecoverInterruptedOperations();
        CleanupUnreferencedOperationsDirectories();
    }

    public IReadOnlyList<AndroidOperation> GetAllNewestFirst()
    {
        lock (_gate)
        {
            // Sorted by CreatedAt, largest first, and copied so that callers never hold the stored
            // instances.
            return _model.Operations
                .OrderByDescending(operation => operation.CreatedAt)
                .Select(operation => operation.Copy())
                .ToList();
        }
    }

    public AndroidOperation? Find(Guid id)
    {
        lock (_gate)
        {
            return _model.Operations.FirstOrDefault(operation => operation.Id == id)?.Copy();
        }
    }

    public AndroidOperation? GetOldestPending()
    {
        lock (_gate)
        {
            // Returns the pending operation created first, or null when none is pending.
            return _model.Operations
                .Where(operation => operation.Status == AndroidOperationStatus.Pending)
                .OrderBy(operation => operation.CreatedAt)
                .FirstOrDefault()?
                .Copy();
        }
    }

    public IReadOnlyList<AndroidOperation> GetInterruptedUnnoticed()
    {
        lock (_gate)
        {
            return _model.Operations
                .Where(operation => operation.WasInterrupted && !operation.InterruptionNoticeShown)
                .Select(operation => operation.Copy())
                .ToList();
        }
    }

    public IReadOnlyList<AndroidOperation> GetCleanupPending()
    {
        lock (_gate)
        {
            // An operation is returned only if it is flagged for recovery cleanup and still holds
            // terminal inputs.
            return _model.Operations
                .Where(operation => operation.RecoveryCleanupPending && operation.ContainsTerminalInputs())
                .Select(operation => operation.Copy())
                .ToList();
        }
    }

    public void AcknowledgeInterruptions(IEnumerable<Guid> ids)
    {
        // Duplicate ids collapse into one entry, and ids that match no operation are ignored; the
        // model is still saved when nothing matched.
        var idSet = ids.ToHashSet();
        lock (_gate)
        {
            foreach (var operation in _model.Operations.Where(operation => idSet.Contains(operation.Id)))
                operation.InterruptionNoticeShown = true;
            _store.Save(_model);
        }
    }

    public void CancelOperation(Guid id)
    {
        lock (_gate)
        {
            var operation = _model.Operations.FirstOrDefault(item => item.Id == id);
            // An unknown id changes nothing and skips the save.
            if (operation == null)
                return;
            // The current status isn't checked, so an operation in any status becomes Cancelled.
            operation.Status = AndroidOperationStatus.Cancelled;
            operation.FinishedAt = DateTimeOffset.Now;
            operation.Message = Localizer.Translate("AndroidOperationCancelled");
            operation.ClearTerminalInputs();
            _store.Save(_model);
        }
    }

    private void CleanupUnreferencedOperationsDirectories()
    {
        if (!Directory.Exists(_operationsDirectory))
            return;
        HashSet<Guid> referencedIds;
        // The ids are copied under the lock so that the file work below runs without holding
        // _gate.
        lock (_gate)
            referencedIds = _model.Operations.Select(operation => operation.Id).ToHashSet();
        foreach (var directory in Directory.EnumerateDirectories(_operationsDirectory))
        {
            // Names must be a Guid in "N" format (32 hex digits, no hyphens). A hyphenated Guid
            // name fails to parse and is deleted, as is any well-formed id that isn't in the list.
            if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out var id) || !referencedIds.Contains(id))
                TryDeleteDirectory(directory);
        }
    }

    /// <summary>
    /// Every exception is swallowed, so a directory that can't be deleted stays and cleanup carries
    /// on.
    /// </summary>
    private static void TryDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
                Directory.Delete(directory, recursive: true);
        }
        catch
        {
        }
    }

    private sealed class OperationState
    {
        public List<AndroidOperation> Operations { get; set; } = [];
    }
}
