using System.Text.Json;

namespace Operations;

sealed partial class RecoveryJournal
{
    static RecoveryJournal()
    {
        JsonOptions = new JsonSerializerOptions { WriteIndented = false };
        // Process ids are reused after a restart, so each process also gets an id of its own.
        ProcessInstanceId = Guid.NewGuid().ToString("N");
    }

    string PathFor(Guid id) => Path.Combine(_directory, id.ToString("N") + ".json");

    /// <summary>The operation's scratch folder, deleted with its record.</summary>
    internal string OperationDirectoryFor(Guid id) => Path.Combine(_directory, id.ToString("N"));

    static bool IsOwnedBySameProcessInstance(RecoveryRecord entry)
        => entry.ProcessId == Environment.ProcessId && entry.ProcessInstanceId == ProcessInstanceId;
}
