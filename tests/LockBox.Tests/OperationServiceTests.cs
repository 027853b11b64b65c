/*
 * Runs AndroidOperation jobs through OperationService on the test device and polls
 * AppServices.Operations until each job reaches a final status. Container builds a two-layer,
 * padded container from a small folder and returns its parts as document URIs, which later jobs
 * take as input. The tests cover the destruction password, cleanup of a job left interrupted by an
 * ended process, and resuming a job that was saved as queued.
 */
using Android.App;
using LockBox.Android;

namespace LockBox.Tests;

public class OperationServiceTests
{
    private const string Master = "master-1";

    /// <summary>
    /// Layer indexes start at 1, with one AES-256-GCM layer per key, in the order the keys are
    /// passed.
    /// </summary>
    private static AndroidOperation CreateJob(string source, string output, string name, params string[] keys) => new()
    {
        Kind = AndroidOperationKind.Create,
        SourceTreeUri = source,
        OutputTreeUri = output,
        OutputName = name,
        MasterPassword = Master,
        Layers = keys.Select((key, index) => new AndroidLayer { Index = index + 1, AlgorithmId = "AES-256-GCM", Key = key }).ToList(),
        CompressionEnabled = true
    };

    /// <summary>
    /// Builds an external-storage document URI whose document id is "primary:" plus the path,
    /// escaped as one segment, so slashes become %2F.
    /// </summary>
    private static string DocumentUri(string path)
        => "content://com.android.externalstorage.documents/document/" + Uri.EscapeDataString("primary:" + path);

    /// <summary>
    /// Polls up to 600 times at 100 ms intervals, about a minute, and throws TimeoutException if
    /// the job never reaches Completed, Failed or Cancelled.
    /// </summary>
    internal static async Task<AndroidOperation> Finished(Guid id)
    {
        for (var attempt = 0; attempt < 600; attempt++)
        {
            var operation = AppServices.Operations.Find(id)!;
            if (operation.Status is AndroidOperationStatus.Completed or AndroidOperationStatus.Failed or AndroidOperationStatus.Cancelled)
                return operation;
            await Task.Delay(100);
        }
        throw new TimeoutException();
    }

    private static Task<AndroidOperation> Run(AndroidOperation operation)
        => Finished(OperationService.Enqueue(Application.Context, operation));

    // Makes a container in STORAGE_DIR/NAME-out from a small folder and returns its documents.
    private static async Task<List<string>> Container(string name, string? destruction = null)
    {
        var source = DeviceFixture.Folder(name + "-src", ("a.txt", "alpha"), ("sub/b.txt", "beta"));
        var job = CreateJob(source, DeviceFixture.Folder(name + "-out"), name, "key-1", "key-2");
        job.PaddingBytes = 3000;
        job.DestructionPassword = destruction;
        var created = await Run(job);
        Assert.Equal(AndroidOperationStatus.Completed, created.Status);
        Assert.False(created.ContainsTerminalInputs());
        // The files are sorted by name, so the part URIs come out in file-name order.
        return Directory.GetFiles(DeviceFixture.StoragePath(name + "-out")).Order()
            .Select(path => DocumentUri(name + "-out/" + Path.GetFileName(path))).ToList();
    }

    [Fact]
    public async Task DestructionPasswordOverwritesTheContainerAndFailsLikeAWrongPassword()
    {
        var parts = await Container("destroy", destruction: "destroy-1");
        var path = DeviceFixture.StoragePath("destroy-out/destroy.lbx");
        var before = File.ReadAllBytes(path);

        var wrong = await Run(new AndroidOperation { Kind = AndroidOperationKind.Metadata, ContainerDocumentUris = parts, MasterPassword = "wrong-1" });
        // A wrong password must leave the container untouched.
        Assert.Equal(before, File.ReadAllBytes(path));
        var destroyed = await Run(new AndroidOperation { Kind = AndroidOperationKind.Metadata, ContainerDocumentUris = parts, MasterPassword = "destroy-1" });

        Assert.Equal(AndroidOperationStatus.Failed, destroyed.Status);
        // The two failures cannot be told apart by their error text.
        Assert.Equal(wrong.Error, destroyed.Error);
        var after = File.ReadAllBytes(path);
        // The file keeps its length but its first four bytes change, which shows it was
        // overwritten in place.
        Assert.Equal(before.Length, after.Length);
        Assert.NotEqual(before.Take(4), after.Take(4));
    }

    [Fact]
    public async Task InterruptedJobIsCleanedUpAndQueuedJobResumes()
    {
        DeviceFixture.Folder("left-out", ("partial.lbx", "partial"));
        // Saved as a failed, interrupted job with cleanup pending, as an ended process would leave
        // it; the cleanup must delete every document the job created.
        var interrupted = new AndroidOperation
        {
            Status = AndroidOperationStatus.Failed,
            WasInterrupted = true,
            RecoveryCleanupPending = true,
            MasterPassword = Master,
            CreatedDocumentUris = [DocumentUri("left-out/partial.lbx")]
        };
        AppServices.Operations.Save(interrupted);
        await OperationService.CleanupInterruptedAsync(Application.Context);
        Assert.False(File.Exists(DeviceFixture.StoragePath("left-out/partial.lbx")));
        Assert.False(AppServices.Operations.Find(interrupted.Id)!.ContainsTerminalInputs());

        // A job saved as queued by an ended process runs once the service is told to resume.
        var queued = CreateJob(DeviceFixture.Folder("resume-src", ("a.txt", "alpha")), DeviceFixture.Folder("resume-out"), "resume", "key-1");
        queued.Status = AndroidOperationStatus.Queued;
        AppServices.Operations.Save(queued);
        // ResumePending starts the queued jobs found in the operation store.
        OperationService.ResumePending(Application.Context);
        Assert.Equal(AndroidOperationStatus.Completed, (await Finished(queued.Id)).Status);
        Assert.True(File.Exists(DeviceFixture.StoragePath("resume-out/resume.lbx")));
    }
}
