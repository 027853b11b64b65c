/*
 * Runs queued jobs in a foreground service with one worker loop shared across starts. Enqueue
 * saves a job as queued and starts the service; OnStartCommand starts RunQueueAsync when no worker
 * exists, and that loop takes queued jobs under the Sync lock, marks each one running and hands it
 * to RunAsync until none are left. RunAsync works in a cache folder per job and records every
 * document it writes, so a failure, a cancel or CleanupInterruptedAsync can delete them. It keeps
 * the cache only for metadata and browse jobs, whose results the follow-up open, browse and
 * extraction jobs find through ParentOperationId.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Android.App;
using Android.Content;
using Android.OS;

namespace LockBox.Android;

/// <summary>
/// Runs the queued jobs one at a time, oldest first, as a foreground service so Android keeps the
/// process alive while a container is written. Each job works in its own cache folder.
/// </summary>
[Service(Exported = false)]
internal sealed class OperationService : Service
{
    private const int NotificationId = 4101;
    /// <summary>
    /// Guards _worker, _runningId and _runningCancellation, which Cancel and the worker loop both
    /// touch.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Non-null while a worker loop runs; starts that come in meanwhile do not add a second one.
    /// </summary>
    private static Task? _worker;
    /// <summary>
    /// The job whose token Cancel should trigger; null between jobs.
    /// </summary>
    private static Guid? _runningId;
    private static CancellationTokenSource? _runningCancellation;

    public static Guid Enqueue(Context context, AndroidOperation operation)
    {
        AppServices.Initialize(context);
        // Status and progress are reset and the job saved before the service starts, so the worker
        // finds it among the queued jobs.
        operation.Status = AndroidOperationStatus.Queued;
        operation.Progress = 0;
        AppServices.Operations.Save(operation);
        Start(context);
        return operation.Id;
    }

    public static void Cancel(Context context, Guid id)
    {
        lock (Sync)
        {
            // A running job is cancelled through its token, so its worker can still delete the
            // documents it created; a queued one is simply marked.
            if (_runningId == id)
                _runningCancellation?.Cancel();
            else if (AppServices.Operations.Find(id)?.Status == AndroidOperationStatus.Queued)
                AppServices.Operations.Cancel(id);
        }
        // Starting again adds no second worker, because OnStartCommand only creates one when none
        // exists.
        Start(context);
    }

    public static void ResumePending(Context context)
    {
        if (AppServices.Operations.NextQueued() is not null) Start(context);
    }

    /// <summary>
    /// Deletes what jobs cut short by an ended process left behind, then drops their inputs.
    /// </summary>
    public static Task CleanupInterruptedAsync(Context context) => Task.Run(() =>
    {
        var storage = new SafStorage(context);
        foreach (var operation in AppServices.Operations.PendingRecovery())
        {
            // Documents go first and the recovery flag is cleared and saved last, so a process
            // that ends during cleanup retries the same job next time.
            storage.DeleteDocuments(operation.CreatedDocumentUris);
            OperationRepository.TryDeleteDirectory(CacheFolder(context, operation.Id));
            operation.ClearTerminalInputs();
            operation.RecoveryCleanupPending = false;
            AppServices.Operations.Save(operation);
        }
    });

    private static void Start(Context context)
        => context.StartForegroundService(new Intent(context, typeof(OperationService)));

    public override IBinder? OnBind(Intent? intent) => null;

    public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
    {
        AppServices.Initialize(this);
        // Android requires a service started with StartForegroundService to call StartForeground
        // soon after, so it happens before any work.
        StartForeground(NotificationId, BuildNotification(Localizer.Translate("AndroidOperationQueued"), 0));
        lock (Sync)
        {
            _worker ??= Task.Run(RunQueueAsync);
        }
        // Android does not recreate the service after its process is killed; queued jobs stay
        // saved for ResumePending.
        return StartCommandResult.NotSticky;
    }

    private async Task RunQueueAsync()
    {
        while (true)
        {
            AndroidOperation? operation;
            CancellationToken token;
            lock (Sync)
            {
                operation = AppServices.Operations.NextQueued();
                if (operation is null)
                {
                    // Cleared under the lock, so a start that comes in now begins a new worker.
                    _worker = null;
                    _runningId = null;
                    StopForeground(StopForegroundFlags.Remove);
                    StopSelf();
                    return;
                }
                _runningId = operation.Id;
                // Each job gets a new token source, which Cancel triggers while _runningId matches
                // this job.
                _runningCancellation = new CancellationTokenSource();
                token = _runningCancellation.Token;
                operation.Status = AndroidOperationStatus.Running;
                operation.StartedAt = DateTimeOffset.Now;
                operation.Message = "";
                // Saved as running inside the lock, so Cancel never treats this job as merely
                // queued while it starts.
                AppServices.Operations.Save(operation);
            }
            // Awaited outside the lock so Cancel can take the lock while the job runs.
            await RunAsync(operation, token);
            lock (Sync) _runningId = null;
        }
    }

    private async Task RunAsync(AndroidOperation operation, CancellationToken token)
    {
        var storage = new SafStorage(this);
        var cache = CacheFolder(this, operation.Id);
        // The folder is keyed by the job's Id, so jobs never share files.
        Directory.CreateDirectory(cache);
        var keepCache = false;
        void Created(string uri)
        {
            // Saved at once, so an ended process still knows what to delete.
            operation.CreatedDocumentUris.Add(uri);
            AppServices.Operations.Save(operation);
        }
        try
        {
            var engine = new ContainerEngine(OperationRecoveryService.JournalDirectory);
            var progress = new JobProgress(this, operation);
            switch (operation.Kind)
            {
                case AndroidOperationKind.Create:
                    await CreateAsync(operation, storage, engine, cache, progress, token, Created);
                    break;
                case AndroidOperationKind.Metadata:
                    await ReadMetadataAsync(operation, storage, engine, cache, token);
                    keepCache = true;
                    break;
                case AndroidOperationKind.Open:
                    // Open decrypts the metadata job's copy into archive.zip over the first half
                    // of the progress, then extracts and copies over the next 40%; half-way
                    // through decryption shows 25%.
                    engine.DecryptArchive(ParentContainer(operation), operation.MasterPassword, LayerKeys(operation),
                        Path.Combine(cache, "archive.zip"), progress.Part(0, 0.5), token);
                    await ExtractToOutputAsync(Path.Combine(cache, "archive.zip"), null, progress.Part(0.5, 0.4));
                    break;
                case AndroidOperationKind.Browse:
                    Browse(operation, engine, cache, progress, token);
                    keepCache = true;
                    break;
                case AndroidOperationKind.BrowserExtract:
                    // The archive path comes from the parent browse job's session file, which
                    // still exists because browse jobs keep their cache.
                    var parent = AppServices.Operations.Find(operation.ParentOperationId ?? Guid.Empty);
                    var session = JsonSerializer.Deserialize<AndroidBrowseResult>(File.ReadAllText(
                        parent?.BrowserSessionPath
                        ?? throw new InvalidOperationException(Localizer.Translate("ErrorMessageGeneric"))))!;
                    await ExtractToOutputAsync(
                        session.ArchivePath,
                        operation.SelectedEntryPaths,
                        progress.Part(0, 0.9));
                    break;
            }
            operation.Status = AndroidOperationStatus.Completed;
            // Reached only when the job's step finished without throwing; the last 10% of the bar
            // is filled here at once.
            operation.Progress = 1;

            // Open and a browse selection both end here: the archive's entries go to the output folder.
            async Task ExtractToOutputAsync(
                string archive,
                IReadOnlyCollection<string>? selection,
                IProgress<double> part)
            {
                var extracted = Path.Combine(cache, "extracted");
                engine.Extract(archive, extracted, selection, part, token);
                await storage.CopyDirectoryToTreeAsync(extracted, operation.OutputTreeUri, token, Created);
                operation.Message = Localizer.Translate("AndroidContainerOpened");
            }
        }
        catch (Exception exception)
        {
            // Counted as cancelled only when this job's token was triggered; any other exception,
            // including a cancellation from elsewhere, marks the job failed with its message.
            var cancelled = exception is OperationCanceledException && token.IsCancellationRequested;
            operation.Status = cancelled ? AndroidOperationStatus.Cancelled : AndroidOperationStatus.Failed;
            operation.Message = cancelled ? Localizer.Translate("AndroidOperationCancelled") : exception.Message;
            operation.Error = cancelled ? null : exception.Message;
            // Documents written to the user's folders before the failure are deleted, and the
            // cache goes too, even for metadata and browse jobs.
            storage.DeleteDocuments(operation.CreatedDocumentUris);
            keepCache = false;
        }
        // Plain-text copies go as soon as the job ends; metadata and browse keep what their
        // follow-up jobs read.
        if (!keepCache) OperationRepository.TryDeleteDirectory(cache);
        operation.FinishedAt = DateTimeOffset.Now;
        // Inputs are cleared before the final save, whatever the outcome.
        operation.ClearTerminalInputs();
        AppServices.Operations.Save(operation);
        // Only a job whose SchedulerTaskId parses as a Guid reports back to the scheduler.
        if (Guid.TryParse(operation.SchedulerTaskId, out var taskId))
            AppServices.Scheduler.RecordRunResult(taskId, operation);
    }

    private static async Task CreateAsync(
        AndroidOperation operation,
        SafStorage storage,
        ContainerEngine engine,
        string cache,
        JobProgress progress,
        CancellationToken token,
        Action<string> created)
    {
        // The source tree is copied into the cache first, and the engine works on that local copy.
        var source = await storage.CopyTreeToDirectoryAsync(
            operation.SourceTreeUri,
            Path.Combine(cache, "source"),
            token);
        // The extension is added when missing, compared without case: backup becomes backup.lbx,
        // while Backup.LBX stays as it is.
        var name = operation.OutputName.EndsWith(".lbx", StringComparison.OrdinalIgnoreCase)
            ? operation.OutputName
            : operation.OutputName + ".lbx";
        var files = engine.Create(new ContainerCreateOptions
        {
            SourceDirectory = source,
            OutputDirectory = Path.Combine(cache, "output"),
            OutputName = name,
            MasterPassword = operation.MasterPassword,
            DestructionPassword = string.IsNullOrEmpty(operation.DestructionPassword)
                ? null
                : operation.DestructionPassword,
            Layers = operation.Layers
                .OrderBy(layer => layer.Index)
                .Select(layer => new ContainerLayerSpec(layer.AlgorithmId, layer.Key))
                .ToList(),
            Compression = operation.CompressionEnabled,
            PaddingBytes = operation.PaddingBytes,
            SplitPartSizeBytes = operation.SplitPartSizeBytes,
            Edition = operation.LicenseEdition
        }, progress.Part(0, 0.9), token);
        // A single file is written under the chosen name; several files, such as split parts, keep
        // the names the engine gave them.
        if (files.Count == 1)
            await storage.CopyFileToTreeAsync(files[0], operation.OutputTreeUri, name, token, created);
        else
            await storage.CopyFilesToTreeAsync(files, operation.OutputTreeUri, token, created);
        // A scheduled run keeps the source folder and its grant for the next run.
        if (operation.DeleteSourceAfterSuccess && operation.SchedulerTaskId is not null)
            storage.DeleteTreeContents(operation.SourceTreeUri);
        else if (operation.DeleteSourceAfterSuccess)
            storage.DeleteTree(operation.SourceTreeUri);
        operation.Message = Localizer.Translate(
            "AndroidContainerCreated",
            string.Join(", ", files.Select(Path.GetFileName)));
    }

    private static async Task ReadMetadataAsync(
        AndroidOperation operation,
        SafStorage storage,
        ContainerEngine engine,
        string cache,
        CancellationToken token)
    {
        var folder = Path.Combine(cache, "container");
        // Container parts are copied into the cache; this folder becomes ResultPath, which the
        // later open and browse jobs decrypt.
        var (_, paths) = await storage.CopyDocumentsToDirectoryAsync(operation.ContainerDocumentUris, folder, token);
        ContainerMetadata metadata;
        try
        {
            metadata = engine.ReadMetadata(paths, operation.MasterPassword, operation.LicenseEdition);
        }
        catch (ContainerDestructionException)
        {
            // The copies are in the same order as the distinct URIs they came from.
            var documents = operation.ContainerDocumentUris.Distinct(StringComparer.Ordinal).ToList();
            for (var index = 0; index < paths.Count; index++)
            {
                // Each local copy is filled with random bytes and then written over its source
                // document, and the exception is rethrown so the job ends as failed.
                OverwriteWithRandomBytes(paths[index]);
                await storage.ReplaceDocumentContentsAsync(paths[index], documents[index], token);
            }
            throw;
        }
        operation.ResultPath = folder;
        operation.MetadataPath = Path.Combine(cache, "metadata.json");
        // Saved as JSON for ShowOpenKeys and for the browse job's result.
        File.WriteAllText(operation.MetadataPath, JsonSerializer.Serialize(metadata));
        operation.Message = Localizer.Translate("AndroidMetadataLayers", metadata.Layers.Count,
            string.Join(", ", metadata.Layers.OrderBy(layer => layer.Index).Select(layer => layer.AlgorithmId)));
    }

    private static void Browse(
        AndroidOperation operation,
        ContainerEngine engine,
        string cache,
        JobProgress progress,
        CancellationToken token)
    {
        var archive = Path.Combine(cache, "archive.zip");
        engine.DecryptArchive(
            ParentContainer(operation),
            operation.MasterPassword,
            LayerKeys(operation),
            archive,
            progress.Part(0, 0.9),
            token);
        // ParentContainer above already threw if this parent was missing, so it is found here.
        var parent = AppServices.Operations.Find(operation.ParentOperationId!.Value)!;
        var result = new AndroidBrowseResult
        {
            TempDirectoryPath = cache,
            ArchivePath = archive,
            Metadata = JsonSerializer.Deserialize<ContainerMetadata>(File.ReadAllText(parent.MetadataPath!))!,
            Items = engine.ListEntries(archive).ToList()
        };
        // browse.json is what the browser screen and the extraction job read back.
        operation.BrowserSessionPath = Path.Combine(cache, "browse.json");
        File.WriteAllText(operation.BrowserSessionPath, JsonSerializer.Serialize(result));
        operation.Message = Localizer.Translate("AndroidBrowseEntries", result.Items.Count);
    }

    // Open and Browse work on the local copy that their metadata job made.
    private static IReadOnlyList<string> ParentContainer(AndroidOperation operation)
    {
        var parent = AppServices.Operations.Find(operation.ParentOperationId ?? Guid.Empty);
        // Fails when the metadata job is gone or its cache folder no longer exists.
        if (parent?.ResultPath is null || !Directory.Exists(parent.ResultPath))
            throw new InvalidOperationException(Localizer.Translate("ErrorChooseContainerPath"));
        // Every file in that folder is passed as part of the container.
        return Directory.GetFiles(parent.ResultPath);
    }

    private static List<string> LayerKeys(AndroidOperation operation)
        => operation.Layers.OrderBy(layer => layer.Index).Select(layer => layer.Key).ToList();

    private static void OverwriteWithRandomBytes(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Write);
        // Writes in 1 MiB blocks up to the file's current length: a 2.5 MiB file takes blocks of
        // 1, 1 and 0.5 MiB, and an empty file gets no write.
        var buffer = new byte[1024 * 1024];
        var length = stream.Length;
        for (long written = 0; written < length; written += buffer.Length)
        {
            RandomNumberGenerator.Fill(buffer);
            stream.Write(buffer, 0, (int)Math.Min(buffer.Length, length - written));
        }
    }

    private static string CacheFolder(Context context, Guid id)
        => Path.Combine(context.CacheDir!.AbsolutePath, "operations", id.ToString("N"));

    private Notification BuildNotification(string text, int percent)
        => new Notification.Builder(this, NotificationChannels.Operations)
            .SetContentTitle(Localizer.Translate("AndroidOperationsTitle"))
            .SetContentText(text)
            .SetSmallIcon(global::Android.Resource.Drawable.StatSysDownload)
            .SetProgress(100, percent, false)
            .SetOngoing(true)
            .SetOnlyAlertOnce(true)
            .Build();

    /// <summary>
    /// Keeps the job's progress in memory for the screen and updates the notification when the
    /// whole percentage changes; Part maps a step's 0..1 onto its share of the job.
    /// </summary>
    private sealed class JobProgress(OperationService service, AndroidOperation operation) : IProgress<double>
    {
        /// <summary>
        /// Starts at -1 so the first report always updates the notification.
        /// </summary>
        private int _percent = -1;

        public IProgress<double> Part(double start, double share)
            => new Progress(value => Report(start + share * Math.Clamp(value, 0, 1)));

        public void Report(double value)
        {
            operation.Progress = value;
            AppServices.Operations.Save(operation, persist: false);
            // Truncated to a whole percent: 0.456 gives 45, and further reports that stay inside
            // 45% skip the notification.
            var percent = (int)(value * 100);
            if (percent == _percent) return;
            _percent = percent;
            var manager = (NotificationManager?)service.GetSystemService(NotificationService);
            manager?.Notify(NotificationId, service.BuildNotification(percent + " %", percent));
        }

        private sealed class Progress(Action<double> report) : IProgress<double>
        {
            /// <summary>
            /// Calls report directly on the reporting thread, unlike System.Progress&lt;T&gt;,
            /// which posts to a captured context.
            /// </summary>
            public void Report(double value) => report(value);
        }
    }
}
