using LockBox.Licensing;

namespace LockBox.Android;

/// <summary>
/// Defines operation-specific fields for nested layers in physical order.
/// </summary>
public sealed class AndroidLayer
{
    /// <summary>Gets or sets the physical wrapping position.</summary>
    public int Index { get; set; }

    /// <summary>Gets or sets the transform algorithm identifier.</summary>
    public string AlgorithmId { get; set; } = "AES-128-GCM";

    /// <summary>Gets or sets the layer key.</summary>
    public string Key { get; set; } = "";

    /// <summary>
    /// Returns a defensive copy so queued and running operations never share mutable key state.
    /// </summary>
    public AndroidLayer Copy() => new()
    {
        Index = Index,
        AlgorithmId = AlgorithmId,
        Key = Key
    };
}

/// <summary>
/// Defines immutable operation input plus mutable scheduler state.
/// </summary>
public sealed class AndroidOperation
{

    /// <summary>Gets or sets the operation identifier.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Gets or sets the operation kind.</summary>
    public AndroidOperationKind Kind { get; set; }

    /// <summary>Gets or sets the lifecycle status.</summary>
    public AndroidOperationStatus Status { get; set; }

    /// <summary>Gets or sets the creation time.</summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;

    /// <summary>Gets or sets the start time.</summary>
    public DateTimeOffset? StartedAt { get; set; }

    /// <summary>Gets or sets the finish time.</summary>
    public DateTimeOffset? FinishedAt { get; set; }

    /// <summary>Gets or sets progress in the inclusive range zero to one.</summary>
    public double Progress { get; set; }

    /// <summary>Gets or sets the status text.</summary>
    public string Message { get; set; } = "";

    /// <summary>Gets or sets the terminal failure message.</summary>
    public string? Error { get; set; }

    /// <summary>Gets or sets the source tree uri.</summary>
    public string SourceTreeUri { get; set; } = "";

    /// <summary>Gets or sets the ordered document URIs for a complete split container.</summary>
    public List<string> ContainerDocumentUris { get; set; } = [];

    /// <summary>Gets or sets the output tree uri.</summary>
    public string OutputTreeUri { get; set; } = "";

    /// <summary>Gets or sets the output file name.</summary>
    public string OutputName { get; set; } = "LockBox.lbx";

    /// <summary>Gets or sets the master password.</summary>
    public string MasterPassword { get; set; } = "";

    /// <summary>Gets or sets the ordered operation layers.</summary>
    public List<AndroidLayer> Layers { get; set; } = [];

    /// <summary>Gets or sets a value indicating whether compression enabled.</summary>
    public bool CompressionEnabled { get; set; }

    /// <summary>Gets or sets the padding bytes.</summary>
    public long PaddingBytes { get; set; }

    /// <summary>Gets or sets the split part size bytes.</summary>
    public long SplitPartSizeBytes { get; set; }

    /// <summary>Gets or sets the destruction password.</summary>
    public string? DestructionPassword { get; set; }

    /// <summary>Gets or sets a value indicating whether delete source after success.</summary>
    public bool DeleteSourceAfterSuccess { get; set; }

    /// <summary>Gets or sets the license edition.</summary>
    public LicenseEdition LicenseEdition { get; set; }

    /// <summary>Gets or sets the parent operation id.</summary>
    public Guid? ParentOperationId { get; set; }

    /// <summary>Gets or sets the selected entry paths.</summary>
    public List<string> SelectedEntryPaths { get; set; } = [];

    /// <summary>Gets or sets the result path.</summary>
    public string? ResultPath { get; set; }

    /// <summary>Gets or sets the metadata path.</summary>
    public string? MetadataPath { get; set; }

    /// <summary>Gets or sets the browser session path.</summary>
    public string? BrowserSessionPath { get; set; }

    /// <summary>Gets or sets the scheduler task id.</summary>
    public string? SchedulerTaskId { get; set; }

    /// <summary>Gets or sets a value indicating whether the operation was interrupted by process death.</summary>
    public bool WasInterrupted { get; set; }

    /// <summary>Gets or sets a value indicating whether interruption notice shown.</summary>
    public bool InterruptionNoticeShown { get; set; }

    /// <summary>Gets or sets a value indicating whether recovery cleanup pending.</summary>
    public bool RecoveryCleanupPending { get; set; }

    /// <summary>Gets or sets the created document uris.</summary>
    public List<string> CreatedDocumentUris { get; set; } = [];

    /// <summary>
    /// Returns whether the operation carries secret material.
    /// </summary>
    public bool ContainsSecrets() => !string.IsNullOrEmpty(MasterPassword)
        || !string.IsNullOrEmpty(DestructionPassword)
        || Layers.Any(layer => !string.IsNullOrEmpty(layer.Key));

    /// <summary>
    /// Returns whether the operation still carries secrets or any other input values.
    /// </summary>
    public bool ContainsTerminalInputs()
        => ContainsSecrets()
            || !string.IsNullOrEmpty(SourceTreeUri)
            || ContainerDocumentUris.Count > 0
            || !string.IsNullOrEmpty(OutputTreeUri)
            || !string.IsNullOrEmpty(OutputName)
            || Layers.Count > 0
            || DeleteSourceAfterSuccess
            || ParentOperationId.HasValue
            || SelectedEntryPaths.Count > 0
            || CreatedDocumentUris.Count > 0;

    /// <summary>
    /// Wipes the passwords and layer keys; the layers themselves stay so the setup can be reused.
    /// </summary>
    public void ClearSecrets()
    {
        MasterPassword = "";
        DestructionPassword = null;
        foreach (var layer in Layers) layer.Key = "";
    }

    /// <summary>
    /// Drops every input that ContainsTerminalInputs looks at, once the job no longer needs them.
    /// </summary>
    public void ClearTerminalInputs()
    {
        ClearSecrets();
        SourceTreeUri = "";
        ContainerDocumentUris = [];
        OutputTreeUri = "";
        OutputName = "";
        Layers = [];
        DeleteSourceAfterSuccess = false;
        ParentOperationId = null;
        SelectedEntryPaths = [];
        CreatedDocumentUris = [];
    }

    /// <summary>
    /// Produces an independent copy of this value.
    /// </summary>
    public AndroidOperation Copy() => new()
    {
        Id = Id,
        Kind = Kind,
        Status = Status,
        CreatedAt = CreatedAt,
        StartedAt = StartedAt,
        FinishedAt = FinishedAt,
        Progress = Progress,
        Message = Message,
        Error = Error,
        SourceTreeUri = SourceTreeUri,
        ContainerDocumentUris = [.. ContainerDocumentUris],
        OutputTreeUri = OutputTreeUri,
        OutputName = OutputName,
        MasterPassword = MasterPassword,
        Layers = Layers.Select(layer => layer.Copy()).ToList(),
        CompressionEnabled = CompressionEnabled,
        PaddingBytes = PaddingBytes,
        SplitPartSizeBytes = SplitPartSizeBytes,
        DestructionPassword = DestructionPassword,
        DeleteSourceAfterSuccess = DeleteSourceAfterSuccess,
        LicenseEdition = LicenseEdition,
        ParentOperationId = ParentOperationId,
        SelectedEntryPaths = [.. SelectedEntryPaths],
        ResultPath = ResultPath,
        MetadataPath = MetadataPath,
        BrowserSessionPath = BrowserSessionPath,
        SchedulerTaskId = SchedulerTaskId,
        WasInterrupted = WasInterrupted,
        InterruptionNoticeShown = InterruptionNoticeShown,
        RecoveryCleanupPending = RecoveryCleanupPending,
        CreatedDocumentUris = [.. CreatedDocumentUris]
    };
}

/// <summary>
/// Defines the result of opening an encrypted container for browsing.
/// </summary>
public sealed class AndroidBrowseResult
{
    /// <summary>Gets or sets the temp directory path.</summary>
    public string TempDirectoryPath { get; set; } = "";

    /// <summary>Gets or sets the archive path.</summary>
    public string ArchivePath { get; set; } = "";

    /// <summary>Gets or sets the container metadata.</summary>
    public ContainerMetadata Metadata { get; set; } = new();

    /// <summary>Gets or sets the items.</summary>
    public List<ContainerBrowserItem> Items { get; set; } = [];
}

/// <summary>
/// Defines persisted container schedule settings.
/// </summary>
public sealed class AndroidScheduledTask
{

    /// <summary>Gets or sets the identifier.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Gets or sets the name.</summary>
    public string Name { get; set; } = "";

    /// <summary>Gets or sets the frequency.</summary>
    public ContainerScheduleFrequency Frequency { get; set; }

    /// <summary>Gets or sets the start at.</summary>
    public DateTimeOffset StartAt { get; set; }

    /// <summary>Gets or sets the next run at.</summary>
    public DateTimeOffset? NextRunAt { get; set; }

    /// <summary>Gets or sets the last run at.</summary>
    public DateTimeOffset? LastRunAt { get; set; }

    /// <summary>Gets or sets the last success at.</summary>
    public DateTimeOffset? LastSuccessAt { get; set; }

    /// <summary>Gets or sets the last failure at.</summary>
    public DateTimeOffset? LastFailureAt { get; set; }

    /// <summary>Gets or sets the last error text.</summary>
    public string? LastError { get; set; }

    /// <summary>Gets or sets the skipped runs.</summary>
    public int SkippedRuns { get; set; }

    /// <summary>Gets or sets a value indicating whether enabled.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Gets or sets the encrypt operation template.</summary>
    public AndroidOperation Template { get; set; } = new() { Kind = AndroidOperationKind.Create };

    /// <summary>
    /// Produces an independent copy of this value.
    /// </summary>
    public AndroidScheduledTask Copy() => new()
    {
        Id = Id,
        Name = Name,
        Frequency = Frequency,
        StartAt = StartAt,
        NextRunAt = NextRunAt,
        LastRunAt = LastRunAt,
        LastSuccessAt = LastSuccessAt,
        LastFailureAt = LastFailureAt,
        LastError = LastError,
        SkippedRuns = SkippedRuns,
        Enabled = Enabled,
        Template = Template.Copy()
    };
}
