/*
 * Checks that RecoveryJournal loads only the records of other process instances, and that
 * RecoverAll deletes their created files and their records while leaving the current process's
 * record in place.
 */
using Operations;

namespace LockBox.Tests;

public class RecoveryTests
{
    private static RecoveryRecord ForeignRecord(RecoveryJournal journal, string createdFile)
    {
        // A record of an ended process: another process instance, left unfinished.
        var record = journal.CreateRecord(RecoverableOperationKind.CreateContainer);
        record.ProcessInstanceId = "ended-process";
        record.CreatedFiles.Add(createdFile);
        journal.Save(record);
        File.WriteAllText(createdFile, "partial");
        return record;
    }

    [Fact]
    public void JournalRollsBackAnotherProcessAndLeavesThisOne()
    {
        var directory = Path.Combine(Path.GetTempPath(), "lockbox-journal-" + Guid.NewGuid().ToString("N"));
        var journal = new RecoveryJournal(directory);
        var foreignFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var foreign = ForeignRecord(journal, foreignFile);
        // CreateRecord already writes this record's file, yet LoadAll skips it because it belongs
        // to this process.
        var own = journal.CreateRecord(RecoverableOperationKind.ExtractContainer);

        var loaded = Assert.Single(journal.LoadAll());
        Assert.Equal(foreign.Id, loaded.Id);
        journal.RecoverAll([loaded]);

        Assert.False(File.Exists(foreignFile));
        // Each record is stored as its id in "N" format plus ".json".
        Assert.Equal([own.Id.ToString("N") + ".json"], Directory.GetFiles(directory).Select(Path.GetFileName));
    }
}
