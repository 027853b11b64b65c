/*
 * Defines the serialisable state RecoveryJournal keeps for each compound operation: who started it
 * and when, whether it finished, and which files and directories it created or replaced.
 */
using LockBox;

namespace Operations;

sealed class RecoveryRecord
{
    public int Version { get; set; }
    public Guid Id { get; set; }
    public RecoverableOperationKind Kind { get; set; }
    public int ProcessId { get; set; }
    public string ProcessInstanceId { get; set; } = "";
    public DateTimeOffset StartedUtc { get; set; }
    public bool Completed { get; set; }
    public List<string> CreatedFiles { get; set; } = new();
    public List<string> CreatedDirectories { get; set; } = new();
    public List<FileReplacement> Replacements { get; set; } = new();
}

/// <summary>
/// During rollback, RecoverAll deletes whatever sits at OriginalPath and then moves BackupPath onto
/// it.
/// </summary>
sealed class FileReplacement
{
    public string OriginalPath { get; set; } = "";
    public string BackupPath { get; set; } = "";
}
