/*
 * Exercises ContainerEngine end to end against real files in a per-test temporary folder. Create
 * writes a container, optionally split into numbered parts; ReadMetadata and DecryptArchive read
 * the parts back with the master password and layer keys; ListEntries and Extract then work on the
 * decrypted archive. Each engine keeps a journal in a folder the tests inspect, and every test
 * checks that success, failure, cancellation or recovery leaves that journal empty and no stray
 * output behind. Progress goes through a synchronous IProgress, so a test can cancel or pause a
 * run at a chosen point.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using LockBox.Licensing;

namespace LockBox.Tests;

public sealed class ContainerEngineTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own root, which Dispose
    /// removes along with everything under it.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lockbox-engine-").FullName;
    private readonly ContainerEngine _engine;

    public ContainerEngineTests()
    {
        // The engine's journal sits inside the root, so tests can assert that Tree("journal") is
        // empty after each operation.
        _engine = new ContainerEngine(Folder("journal"));
        // Nested and empty folders, and a file that spans two 1 MiB chunks.
        Directory.CreateDirectory(Folder("source/a/b"));
        Directory.CreateDirectory(Folder("source/a/empty"));
        Directory.CreateDirectory(Folder("source/empty"));
        File.WriteAllBytes(Folder("source/a/b/deep.bin"), RandomNumberGenerator.GetBytes(1_500_000));
        File.WriteAllText(Folder("source/top.txt"), "hello");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private string Folder(string name) => Path.Combine(_root, name);

    /// <summary>
    /// Returns the sorted relative paths of every file and folder, empty ones included, so two
    /// trees compare equal only when their structure matches.
    /// </summary>
    private string[] Tree(string name) => Directory.GetFileSystemEntries(Folder(name), "*", SearchOption.AllDirectories)
        .Select(path => Path.GetRelativePath(Folder(name), path)).Order().ToArray();

    /// <summary>
    /// Layer 1 uses AES-128-GCM and the other layers AES-256-GCM, with keys key1, key2 and so on.
    /// The edition is left at the enum's default value, which
    /// LayerCountOverTheEditionMaximumIsRefused expects to be held to the Free limit.
    /// </summary>
    private ContainerCreateOptions Options(int layers = 2, long split = 0, LicenseEdition edition = default) => new()
    {
        SourceDirectory = Folder("source"),
        OutputDirectory = Folder("out"),
        OutputName = "Backup.lbx",
        MasterPassword = "master",
        Layers = Enumerable.Range(1, layers).Select(index => new ContainerLayerSpec(index == 1 ? "AES-128-GCM" : "AES-256-GCM", "key" + index)).ToList(),
        Compression = true,
        PaddingBytes = 3000,
        SplitPartSizeBytes = split,
        Edition = edition
    };

    [Fact]
    public void FolderGoesRoundTripThroughTwoLayersWithPaddingAndParts()
    {
        var reported = new List<double>();
        // About 1.5 MB of random, incompressible data split at 700,000 bytes gives three parts,
        // each named by a three-digit suffix after the output name.
        var parts = _engine.Create(Options(split: 700_000), new Callback(reported.Add), default);
        Assert.Equal(["Backup.lbx001", "Backup.lbx002", "Backup.lbx003"], parts.Select(Path.GetFileName));

        // Passing the parts in reverse order checks that the engine does not rely on the order in
        // which they are given.
        var shuffled = parts.Reverse().ToList();
        Assert.Equal(2, _engine.ReadMetadata(shuffled, "master", LicenseEdition.Free).Layers.Count);
        var archive = Folder("work/archive.zip");
        _engine.DecryptArchive(shuffled, "master", ["key1", "key2"], archive, new Callback(reported.Add), default);
        // The empty folder must survive as a directory entry with a forward-slash path.
        Assert.Contains(_engine.ListEntries(archive), item => item is { Path: "a/empty", IsDirectory: true });
        _engine.Extract(archive, Folder("extracted"), null, new Callback(reported.Add), default);

        Assert.Equal(Tree("source"), Tree("extracted"));
        Assert.Equal(File.ReadAllBytes(Folder("source/a/b/deep.bin")), File.ReadAllBytes(Folder("extracted/a/b/deep.bin")));
        // Create, decrypt and extract all report into the same list; every value must be a
        // fraction in [0, 1], and the last one must be exactly 1.
        Assert.All(reported, value => Assert.InRange(value, 0, 1));
        Assert.Equal(1, reported[^1]);
        Assert.Empty(Tree("journal"));
    }

    [Theory]
    [InlineData("master password")]
    [InlineData("layer key")]
    public void WrongSecretFailsAndLeavesNoOutput(string fault)
    {
        var container = _engine.Create(Options(), null, default);

        var error = Assert.Throws<InvalidOperationException>(() => _engine.DecryptArchive(container,
            fault == "master password" ? "wrong" : "master", [fault == "layer key" ? "wrong" : "key1", "key2"], Folder("work/archive.zip"), null, default));

        // The layer key error names layer 1, because that is the layer whose key was replaced.
        Assert.Equal(fault == "master password" ? Localizer.Translate("ErrorWrongPassword") : Localizer.Translate("ErrorWrongLayerKey", 1), error.Message);
        // A failed decrypt must not leave behind even the work folder it would have written into.
        Assert.False(Directory.Exists(Folder("work")));
        Assert.Empty(Tree("journal"));
    }

    [Fact]
    public void LayerCountOverTheEditionMaximumIsRefused()
    {
        var message = Localizer.Translate("LicenseRestrictionLayerCount", 3, EditionLabels.EditionName(LicenseEdition.Free));
        // With the default edition, four layers exceed the Free maximum of 3, and Create refuses
        // before the output folder is made.
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => _engine.Create(Options(layers: 4), null, default)).Message);
        Assert.False(Directory.Exists(Folder("out")));

        var container = _engine.Create(Options(layers: 4, edition: LicenseEdition.Pro), null, default);

        // The limit is checked again on reading, so a four-layer Pro container is refused to a
        // Free reader with the same message.
        Assert.Equal(message, Assert.Throws<InvalidOperationException>(() => _engine.ReadMetadata(container, "master", LicenseEdition.Free)).Message);
        Assert.Equal(4, _engine.ReadMetadata(container, "master", LicenseEdition.Pro).Layers.Count);
    }

    [Fact]
    public void CancelledCreateRollsItselfBack()
    {
        using var cancel = new CancellationTokenSource();

        // Because Callback reports on the run's own thread, Cancel fires while the run is still
        // writing. The rollback must then remove the output folder and the journal record.
        Assert.ThrowsAny<OperationCanceledException>(() => _engine.Create(
            Options(split: 700_000), new Callback(value => { if (value > 0.5) cancel.Cancel(); }), cancel.Token));

        Assert.False(Directory.Exists(Folder("out")));
        Assert.Empty(Tree("journal"));
    }

    [Fact]
    public async Task CreateOfAnEndedProcessIsRolledBackByTheRecoveryService()
    {
        // The recovery service works on the fixture's device and its own journal directory, so the
        // run below uses that same directory.
        DeviceFixture.Start();
        var journal = OperationRecoveryService.JournalDirectory;
        using var reached = new ManualResetEventSlim();
        using var resume = new ManualResetEventSlim();
        using var cancel = new CancellationTokenSource();
        // The run waits after its first payload write, with a part on disk, until the recovery is done.
        var run = Task.Run(() => new ContainerEngine(journal).Create(Options(), new Callback(value =>
        {
            // Only the first report above one half blocks; every later report passes straight
            // through.
            if (value <= 0.5 || reached.IsSet) return;
            reached.Set();
            resume.Wait();
            // Cancelling right after resuming makes the run stop with OperationCanceledException
            // once it continues, rather than finish a container whose files recovery has already
            // removed.
            cancel.Cancel();
        }), cancel.Token));
        reached.Wait();
        Assert.Single(Tree("out"));
        // As if the process had ended here: its record now belongs to another process instance.
        foreach (var path in Directory.GetFiles(journal, "*.json"))
        {
            var record = JsonNode.Parse(File.ReadAllText(path))!;
            record["ProcessInstanceId"] = "ended-process";
            File.WriteAllText(path, record.ToJsonString());
        }

        // A record with another ProcessInstanceId counts as interrupted, so it is rolled back
        // while the run is still blocked.
        var recovery = OperationRecoveryService.StartBackgroundRecovery();
        await recovery.CleanupTask;

        Assert.Equal(1, recovery.InterruptedOperationCount);
        Assert.False(Directory.Exists(Folder("out")));
        Assert.Empty(Directory.GetFiles(journal, "*.json"));
        // The run is released only after the checks, so the recovery's deletions are observed
        // before the run can touch anything again.
        resume.Set();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
    }

    // Reports on the run's own thread, unlike Progress<T>, so a test can act inside the run.
    private sealed class Callback(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
