/*
 * Runs the app's screens through a HostSession, which executes text commands such as tap, type,
 * select, pick-folder and wait, and returns the redrawn screen as text. The helpers keep the
 * latest screen in _screen, so each assertion reads what the last command drew. WaitForJob polls
 * the job screen until its buttons show that the job has ended. The tests walk through creating,
 * opening, browsing and extracting containers, cancelling a job, scheduler export and import, the
 * licence and language controls, a view intent, and the create form's validation messages, and
 * check the results in the fixture's storage folders.
 */
using Android.App;
using AndroidHost;
using LockBox.Android;

namespace LockBox.Tests;

/// <summary>Drives MainActivity through the host's commands, as a user at the device would.</summary>
public class ScreenTests
{
    /// <summary>
    /// Replaced by a new session to act as an app restart.
    /// </summary>
    private HostSession _host;
    private string _screen;

    public ScreenTests()
    {
        DeviceFixture.Start();
        _host = new HostSession(HostDevice.DataDirectory, HostDevice.StorageDirectory);
        _screen = _host.Execute("screen");
        // Jobs that other tests left interrupted are reported once at launch.
        if (_screen.Contains("[OK]")) Do("press OK");
    }

    private string Do(params string[] commands)
    {
        // Each command returns the full screen, which replaces the previous one.
        foreach (var command in commands) _screen = _host.Execute(command);
        return _screen;
    }

    // Waits on the job screen until the job has finished and its final state is drawn.
    private string WaitForJob()
    {
        // Makes up to 120 waits of 0.5 s, about a minute. The job counts as finished once
        // OperationListButton is shown and OperationCancelButton is gone.
        for (var second = 0; second < 120 && (!_screen.Contains("OperationListButton") || _screen.Contains("OperationCancelButton")); second++)
            Do("wait 0.5");
        return _screen;
    }

    private string CreateContainer(string name, params string[] extra)
    {
        // The source holds two small files, one of them in a subfolder; the output takes the name
        // LockBox.lbx, as the assertions below expect.
        DeviceFixture.Folder(name + "-src", ("a.txt", "alpha"), ("sub/b.txt", "beta"));
        DeviceFixture.Folder(name + "-out");
        // The extra commands come before the folder picks, so what they set must outlive the redraws.
        Do(["tap CreateButton", .. extra, "tap SourceFolderButton", "pick-folder " + name + "-src", "tap OutputFolderButton", "pick-folder " + name + "-out",
            "type MasterPasswordTextBox master-1", "type MasterPasswordConfirmTextBox master-1", "type LayerKey1 key-1", "tap CreateStartButton"]);
        return WaitForJob();
    }

    private string ReadMetadata(string container, bool browse, params string[] extra)
    {
        // The part paths go to pick-files as one space-separated argument; the extra commands come
        // after the pick and before the password.
        Do([browse ? "tap BrowseButton" : "tap OpenButton", "tap ContainerFilesButton", "pick-files " + container, .. extra,
            "type OpenMasterPasswordTextBox master-1", "tap ReadMetadataButton"]);
        return WaitForJob();
    }

    [Fact]
    public void CreateThenOpenReproducesTheFolder()
    {
        // Padding 3 and split size 2 are each given with unit index 1 of their picker; the
        // container comes out as two parts, the first exactly 2048 bytes.
        var created = CreateContainer("screen-open", "type PaddingTextBox 3", "select PaddingUnitPicker 1", "type SplitSizeTextBox 2",
            "select SplitSizeUnitPicker 1", "check DeleteSourceCheckBox");
        Assert.Contains("OperationProgress 100/100", created);
        Assert.Contains("Completed", created);
        var parts = Directory.GetFiles(DeviceFixture.StoragePath("screen-open-out")).Order().ToList();
        Assert.Equal(["LockBox.lbx001", "LockBox.lbx002"], parts.Select(Path.GetFileName));
        Assert.Equal(2048, new FileInfo(parts[0]).Length);
        // Deleting the source after a manual create removes the source folder itself.
        Assert.False(Directory.Exists(DeviceFixture.StoragePath("screen-open-src")));

        // After a restart the open screen has forgotten the password and folder; the keys screen asks again.
        DeviceFixture.Folder("screen-open-result");
        Do("tap OperationBackButton");
        // The parts are picked in reverse order.
        ReadMetadata("screen-open-out/LockBox.lbx002 screen-open-out/LockBox.lbx001", false, "tap OpenOutputFolderButton",
            "pick-folder screen-open-result");
        _host = new HostSession(HostDevice.DataDirectory, HostDevice.StorageDirectory);
        // After the restart, the metadata job is reopened from the job list.
        Do("tap OperationsButton", "tap Operation1", "tap MetadataNextButton", "type OpenMasterPasswordTextBox master-1",
            "tap OpenStartButton");
        // The restarted open screen has lost the output folder, so Start stops with this message
        // first.
        Assert.Contains("Choose the output folder.", _screen);
        Do("press OK", "tap OpenOutputFolderButton", "pick-folder screen-open-result", "type OpenLayerKey1 key-1",
            "tap OpenStartButton");
        Assert.Contains("Completed", WaitForJob());
        Assert.Equal("beta", File.ReadAllText(DeviceFixture.StoragePath("screen-open-result/sub/b.txt")));
    }

    [Fact]
    public void BrowseThenExtractAsksForAFolderAndWritesTheSelection()
    {
        CreateContainer("screen-browse");
        Do("tap OperationBackButton");
        ReadMetadata("screen-browse-out/LockBox.lbx", true);
        Do("tap MetadataNextButton", "type OpenLayerKey1 key-1", "tap OpenStartButton");
        WaitForJob();
        var entries = Do("tap BrowserContentButton");
        Assert.Contains("a.txt", entries);
        // The line naming "sub/" holds that entry's checkbox id as its second space-separated
        // word.
        var sub = entries.Split('\n').First(line => line.Contains("\"sub/\"")).Split(' ')[1];

        DeviceFixture.Folder("screen-browse-result");
        Do("check " + sub, "tap BrowserExtractButton", "pick-folder screen-browse-result");
        Assert.Contains("Completed", WaitForJob());
        // Only the checked folder is extracted.
        Assert.Equal(["sub"], Directory.GetFileSystemEntries(DeviceFixture.StoragePath("screen-browse-result")).Select(Path.GetFileName));
    }

    [Fact]
    public void JobsListCancelsARunningJob()
    {
        DeviceFixture.Folder("screen-cancel-src");
        // 64 MiB of random data keeps the job running long enough for the cancel to land.
        File.WriteAllBytes(DeviceFixture.StoragePath("screen-cancel-src/big.bin"), System.Security.Cryptography.RandomNumberGenerator.GetBytes(64 * 1024 * 1024));
        DeviceFixture.Folder("screen-cancel-out");
        Do("tap CreateButton", "tap SourceFolderButton", "pick-folder screen-cancel-src", "tap OutputFolderButton", "pick-folder screen-cancel-out",
            "type MasterPasswordTextBox master-1", "type MasterPasswordConfirmTextBox master-1", "type LayerKey1 key-1", "tap CreateStartButton",
            "tap OperationListButton");

        Do("tap OperationCancel1", "wait 1");
        Assert.Contains("Cancelled", Do("tap Operation1"));
        // Cancellation must remove everything the job wrote to the output folder.
        Assert.Empty(Directory.GetFileSystemEntries(DeviceFixture.StoragePath("screen-cancel-out")));
    }

    [Fact]
    public void SchedulerTaskIsMadeExportedImportedAndRemoved()
    {
        DeviceFixture.Folder("screen-task-src", ("a.txt", "alpha"));
        DeviceFixture.Folder("screen-task-out");
        DeviceFixture.Folder("screen-exchange");
        Do("tap SchedulerButton");
        // The count before adding sets the expected numbers: the export holds every task, so the
        // import reports before + 1 and the list doubles.
        var before = AppServices.Scheduler.Tasks().Count;
        Do("tap SchedulerNewTaskButton", "type TaskNameTextBox nightly", "tap SourceFolderButton", "pick-folder screen-task-src",
            "tap OutputFolderButton", "pick-folder screen-task-out", "type MasterPasswordTextBox master-1",
            "type MasterPasswordConfirmTextBox master-1", "type LayerKey1 key-1", "tap CreateStartButton");
        Assert.Contains("The task was created.", _screen);
        Assert.Contains("nightly", Do("press OK"));

        Do("type SchedulerExchangePasswordTextBox exchange-1", "tap SchedulerExportButton", "pick-new screen-exchange/tasks.json", "press OK");
        Do("type SchedulerExchangePasswordTextBox exchange-1", "tap SchedulerImportButton", "pick-files screen-exchange/tasks.json");
        Assert.Contains($"Tasks imported: {before + 1}", _screen);
        Do("press OK");
        Assert.Equal(2 * (before + 1), AppServices.Scheduler.Tasks().Count);

        // Each pass removes the first task in the list, once for each task counted.
        foreach (var task in AppServices.Scheduler.Tasks()) Do("tap SchedulerRemoveTask1", "press Remove task");
        Assert.Contains("No scheduled tasks.", _screen);
    }

    [Fact]
    public void LicenceKeyIsRefusedAndTheEditionStaysFree()
    {
        // The key given here is one the app cannot verify.
        Do("tap LicenseButton", "type LicenseKeyTextBox eyJEZXZpY2VJZCI6IngifQ.AAAA", "tap LicenseDialogActivateButton");
        Assert.Contains("not valid", _screen);
        Assert.Contains("Edition: Free", Do("press OK", "tap LicenseDialogCancelButton"));
    }

    [Fact]
    public void LanguageSwitchRedrawsTheWelcomeScreen()
    {
        // Going by the texts drawn, picker index 1 is German and index 0 is English.
        Assert.Contains("Container erstellen", Do("select LanguagePicker 1"));
        Assert.Contains("Create container", Do("select LanguagePicker 0"));
    }

    [Fact]
    public void ViewIntentLandsOnTheOpenScreenAndBackReturnsToWelcome()
    {
        // Only the file's name and location matter here; its content is not a real container.
        DeviceFixture.Folder("screen-view", ("shared.lbx", "x"));
        var open = Do("open-file screen-view/shared.lbx");
        Assert.Contains("ScreenTitle \"Open container\"", open);
        Assert.Contains("primary:screen-view/shared.lbx", open);
        // Back from the open screen returns to the welcome screen, and back again closes the app.
        Assert.Contains("CreateButton", Do("back"));
        Assert.Contains("(app closed)", Do("back"));
    }

    /// <summary>
    /// Each row fills in enough input to get past the earlier checks, so Start stops with the
    /// message that row names; the last two rows only enter an invalid value.
    /// </summary>
    [Theory]
    [InlineData("Choose the source folder.")]
    [InlineData("Choose the output folder.", "tap SourceFolderButton", "pick-folder screen-rules")]
    [InlineData("lies inside the source folder", "tap SourceFolderButton", "pick-folder screen-rules", "tap OutputFolderButton", "pick-folder screen-rules/inner")]
    [InlineData("Enter the master password.", "tap SourceFolderButton", "pick-folder screen-rules/inner", "tap OutputFolderButton", "pick-folder screen-rules-out")]
    [InlineData("do not match", "tap SourceFolderButton", "pick-folder screen-rules/inner", "tap OutputFolderButton", "pick-folder screen-rules-out",
        "type MasterPasswordTextBox master-1", "type MasterPasswordConfirmTextBox master-2")]
    [InlineData("printable ASCII", "tap SourceFolderButton", "pick-folder screen-rules/inner", "tap OutputFolderButton", "pick-folder screen-rules-out",
        "type MasterPasswordTextBox master 1")]
    [InlineData("must differ", "tap SourceFolderButton", "pick-folder screen-rules/inner", "tap OutputFolderButton", "pick-folder screen-rules-out",
        "type MasterPasswordTextBox master-1", "type MasterPasswordConfirmTextBox master-1", "type DestructionPasswordTextBox master-1",
        "type DestructionPasswordConfirmTextBox master-1")]
    [InlineData("from 1 to 3 (Free edition)", "type LayerCountTextBox 4")]
    [InlineData("Enter a size of zero or more.", "type PaddingTextBox -1")]
    public void CreateSetupRulesStopWithTheirMessage(string message, params string[] commands)
    {
        // screen-rules/inner lies inside screen-rules, so choosing it as the output while
        // screen-rules is the source triggers the nesting rule; later rows use screen-rules-out,
        // which lies outside it.
        DeviceFixture.Folder("screen-rules/inner");
        DeviceFixture.Folder("screen-rules-out");
        Do(["tap CreateButton", .. commands, "tap CreateStartButton"]);
        Assert.Contains(message, _screen);
    }
}
