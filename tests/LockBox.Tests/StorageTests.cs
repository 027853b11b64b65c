/*
 * Tests the app's storage helpers against throwaway folders: the encrypted JSON store, the
 * operation repository's recovery after a restart, copying through the Storage Access Framework,
 * and the tree-path and file-name rules. Each storage test builds its own context or fixture
 * folders under a unique temp path, so no state carries between tests. The repository test saves
 * through one instance and then builds a second on the same context, so the checks see what
 * construction does to data left behind.
 */
using Android.Content;
using LockBox.Android;

namespace LockBox.Tests;

public class StorageTests
{
    /// <summary>A context whose private folders are a test's own, so a store starts empty.</summary>
    private sealed class FolderContext(string root) : Context
    {
        /// <summary>
        /// Returning itself keeps code that asks for the application context inside this test's
        /// folders.
        /// </summary>
        public override Context? ApplicationContext => this;
        /// <summary>
        /// Directory.CreateDirectory does nothing if the folder already exists, so each read of the
        /// property ensures the folder is there and returns a new Java file for it.
        /// </summary>
        public override Java.IO.File? FilesDir => new(Directory.CreateDirectory(Path.Combine(root, "files")).FullName);
        public override Java.IO.File? CacheDir => new(Directory.CreateDirectory(Path.Combine(root, "cache")).FullName);
    }

    private sealed class Sample
    {
        /// <summary>
        /// The read-back test expects this value after a corrupt file, since that is what a fresh
        /// Sample holds.
        /// </summary>
        public string Value { get; set; } = "default";
    }

    private static FolderContext NewContext()
    {
        DeviceFixture.Start();
        // The GUID in "N" form is 32 hex digits with no dashes, which gives each context a root no
        // other test shares.
        return new FolderContext(Path.Combine(Path.GetTempPath(), "lockbox-context-" + Guid.NewGuid().ToString("N")));
    }

    [Fact]
    public void SecureJsonStoreReadsBackAndFallsBackOnCorruptFile()
    {
        var context = NewContext();
        new SecureJsonStore<Sample>(context, "sample.secure", "Test.Sample").Write(new Sample { Value = "kept" });
        Assert.Equal("kept", new SecureJsonStore<Sample>(context, "sample.secure", "Test.Sample").Read().Value);
        // The plain value must not appear in the stored text, so the file cannot hold the object
        // as readable JSON.
        Assert.DoesNotContain("kept", File.ReadAllText(Path.Combine(context.FilesDir!.AbsolutePath, "sample.secure")));

        // The file keeps the expected field names, but its content does not decrypt to a Sample.
        File.WriteAllText(Path.Combine(context.FilesDir!.AbsolutePath, "sample.secure"), "{\"version\":1,\"iv\":\"AAAAAAAAAAAAAAAA\",\"ciphertext\":\"AAAA\"}");
        Assert.Equal("default", new SecureJsonStore<Sample>(context, "sample.secure", "Test.Sample").Read().Value);
    }

    [Fact]
    public void OperationRepositoryRecoversInterruptedJobsAndPrunesOrphans()
    {
        var context = NewContext();
        var first = new OperationRepository(context);
        var running = new AndroidOperation { Status = AndroidOperationStatus.Running, MasterPassword = "secret", CreatedDocumentUris = ["content://x/document/a"] };
        var finished = new AndroidOperation { Status = AndroidOperationStatus.Completed, MasterPassword = "left-over" };
        first.Save(running);
        first.Save(finished);
        // The first folder matches no saved operation; the second carries the running operation's
        // id.
        var orphan = Directory.CreateDirectory(Path.Combine(context.CacheDir!.AbsolutePath, "operations", Guid.NewGuid().ToString("N")));
        var live = Directory.CreateDirectory(Path.Combine(context.CacheDir!.AbsolutePath, "operations", running.Id.ToString("N")));

        var restarted = new OperationRepository(context);

        var interrupted = Assert.Single(restarted.PendingRecovery());
        Assert.Equal(running.Id, interrupted.Id);
        Assert.Equal(AndroidOperationStatus.Failed, interrupted.Status);
        Assert.True(interrupted.WasInterrupted);
        Assert.Single(restarted.InterruptedForNotification());
        // After the reload, the completed operation no longer holds terminal inputs such as its
        // left-over password.
        Assert.False(restarted.Find(finished.Id)!.ContainsTerminalInputs());
        // Construction removes the orphan folder but keeps the one that belongs to a known
        // operation.
        Assert.False(orphan.Exists);
        Assert.True(Directory.Exists(live.FullName));
    }

    [Fact]
    public async Task SafStorageCopiesTreesAndFilesAndDeletesDocuments()
    {
        DeviceFixture.Start();
        var storage = new SafStorage(global::Android.App.Application.Context);
        var source = DeviceFixture.Folder("saf-source", ("a.txt", "alpha"), ("sub/b.txt", "beta"));
        var output = DeviceFixture.Folder("saf-output", ("taken.lbx", "old"));
        var local = Path.Combine(Path.GetTempPath(), "lockbox-saf-" + Guid.NewGuid().ToString("N"));

        var copied = await storage.CopyTreeToDirectoryAsync(source, local, CancellationToken.None);
        Assert.Equal("saf-source", Path.GetFileName(copied));
        Assert.Equal("beta", File.ReadAllText(Path.Combine(copied, "sub", "b.txt")));

        var created = new List<string>();
        // The callback collects each document the copy creates, and those are later passed to
        // DeleteDocuments.
        await storage.CopyFileToTreeAsync(Path.Combine(copied, "a.txt"), output, "new.lbx", CancellationToken.None, created.Add);
        Assert.Equal("alpha", File.ReadAllText(DeviceFixture.StoragePath("saf-output/new.lbx")));
        // An existing target name makes the copy throw rather than overwrite, and the next line
        // checks the old content is intact.
        await Assert.ThrowsAsync<IOException>(() =>
            storage.CopyFileToTreeAsync(Path.Combine(copied, "a.txt"), output, "taken.lbx", CancellationToken.None));
        Assert.Equal("old", File.ReadAllText(DeviceFixture.StoragePath("saf-output/taken.lbx")));

        storage.DeleteDocuments(created);
        Assert.Equal(["taken.lbx"], Directory.GetFileSystemEntries(DeviceFixture.StoragePath("saf-output")).Select(Path.GetFileName));
    }

    /// <summary>
    /// Paths match on whole segments, so Docs2 is not under Docs; an empty path after "primary:"
    /// covers the whole volume, and a different volume never matches.
    /// </summary>
    [Theory]
    [InlineData("primary:Docs/Sub", "primary:Docs", true)]
    [InlineData("primary:Docs", "primary:Docs", true)]
    [InlineData("primary:Docs2", "primary:Docs", false)]
    [InlineData("primary:Docs", "primary:", true)]
    [InlineData("1234-5678:Docs", "primary:Docs", false)]
    public void SafTreePathComparesWholeSegmentsOnOneRoot(string candidate, string ancestor, bool expected)
        => Assert.Equal(expected, SafTreePath.IsSameOrDescendant(
            "content://com.android.externalstorage.documents/tree/" + Uri.EscapeDataString(candidate),
            "content://com.android.externalstorage.documents/tree/" + Uri.EscapeDataString(ancestor)));

    [Fact]
    public void SafDocumentNameSanitizesAndKeepsPartNumbers()
    {
        Assert.Equal("a_b", SafDocumentName.Sanitize("a/b"));
        Assert.Equal("document", SafDocumentName.Sanitize(".."));
        // A 300-character name is cut to at most 180 characters but keeps its ".lbx007" part
        // suffix.
        var part = SafDocumentName.Sanitize(new string('x', 300) + ".lbx007");
        Assert.EndsWith(".lbx007", part);
        Assert.True(part.Length <= 180);
        var plain = SafDocumentName.Sanitize(new string('y', 300) + ".txt");
        Assert.Equal(180, plain.Length);
        Assert.EndsWith(".txt", plain);
    }
}
