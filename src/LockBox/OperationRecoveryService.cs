using Android.Content;
using Operations;

namespace LockBox;

/// <summary>
/// Owns the recovery journal under FilesDir/recovery, where the container engine records what it
/// creates, and rolls back what an ended process left unfinished.
/// </summary>
public static class OperationRecoveryService
{
    private static string? _journalDirectory;

    internal static string JournalDirectory
        => _journalDirectory ?? throw new InvalidOperationException("Recovery journal is not initialized.");

    public static void Initialize(Context context)
        => _journalDirectory = Path.Combine(context.FilesDir!.AbsolutePath, "recovery");

    public static OperationRecoveryRun StartBackgroundRecovery()
    {
        var journal = new RecoveryJournal(JournalDirectory);
        var records = journal.LoadAll();
        return new OperationRecoveryRun(records.Count, Task.Run(() => journal.RecoverAll(records)));
    }
}
