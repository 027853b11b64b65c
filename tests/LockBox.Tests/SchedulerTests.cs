/*
 * Exercises AndroidScheduler on the test device. Tasks are added with persisted folder grants,
 * AlarmManager.DeliverDue fires their due alarms, and a due run enqueues a create job that reports
 * back to its task when it ends. The tests check next-run arithmetic, skipped runs when a grant is
 * gone, password-protected export and import with a size limit, and that removing a task also
 * drops its alarm. Because the scheduler is shared by the whole process, every test starts and
 * ends with no tasks.
 */
using Android.App;
using Android.Content;
using LockBox.Android;
using AndroidUri = Android.Net.Uri;

namespace LockBox.Tests;

public sealed class SchedulerTests : IDisposable
{
    private static AndroidScheduler Scheduler => AppServices.Scheduler;

    public SchedulerTests()
    {
        DeviceFixture.Start();
        // Calling Dispose here clears any tasks an earlier test left behind.
        Dispose();
    }

    // The scheduler is one per process, so each test leaves it without tasks.
    public void Dispose()
    {
        foreach (var task in Scheduler.Tasks()) Scheduler.RemoveTask(task.Id);
    }

    [Fact]
    public void DueTaskRunsWhenItsAlarmFires()
    {
        // A start one minute in the past makes the first run due at once, and the next run falls
        // at the start plus one day.
        var start = DateTimeOffset.Now.AddMinutes(-1);
        var task = NewTask("Nightly", start);
        task.Template.DeleteSourceAfterSuccess = true;
        Scheduler.AddTask(task);

        AlarmManager.DeliverDue();
        var done = WaitForResult(task.Id);

        Assert.Null(done.LastError);
        Assert.NotNull(done.LastSuccessAt);
        Assert.Equal(start.LocalDateTime.AddDays(1), done.NextRunAt!.Value.LocalDateTime);
        Assert.Single(Directory.GetFiles(DeviceFixture.StoragePath("Nightly-out"), "Nightly-*.lbx"));
        // A scheduled run empties the source but keeps the folder and its grant for the next run.
        Assert.Empty(Directory.EnumerateFileSystemEntries(DeviceFixture.StoragePath("Nightly-src")));
        Assert.Equal(AndroidOperationStatus.Completed,
            Assert.Single(AppServices.Operations.All(), job => job.SchedulerTaskId == task.Id.ToString()).Status);
        // After the run, the alarm is set again for NextRunAt.
        Assert.Contains(AlarmManager.Scheduled, alarm => alarm.TriggerAtMillis == done.NextRunAt.Value.ToUnixTimeMilliseconds());
    }

    [Fact]
    public void TaskWithoutFolderGrantCountsSkippedRuns()
    {
        // Three runs have come: the due one is skipped and the two after it were missed.
        var start = DateTimeOffset.Now.AddDays(-2).AddMinutes(-1);
        var task = NewTask("Revoked", start);
        // With the output grant revoked, each due run is skipped instead of enqueueing a job.
        ContentResolver.RevokePersistedGrant(task.Template.OutputTreeUri);
        Scheduler.AddTask(task);

        AlarmManager.DeliverDue();

        var skipped = Find(task.Id)!;
        // The runs at the start, the start plus 1 day and the start plus 2 days have all passed,
        // so 3 are counted and the next run is the start plus 3 days.
        Assert.Equal(3, skipped.SkippedRuns);
        Assert.Null(skipped.LastRunAt);
        Assert.Equal(Localizer.Translate("SchedulerRunSkippedNoAccess"), skipped.LastError);
        Assert.Equal(start.LocalDateTime.AddDays(3), skipped.NextRunAt!.Value.LocalDateTime);
        Assert.DoesNotContain(AppServices.Operations.All(), job => job.SchedulerTaskId == task.Id.ToString());
        // The skip is also posted as a notification on the scheduler channel, with the same text.
        Assert.Contains(NotificationManager.Posted.Values,
            notification => notification.ChannelId == NotificationChannels.Scheduler && notification.Text == skipped.LastError);
    }

    [Fact]
    public void ImportedTaskComesUnderNewIdsAndTheRemovedOriginalNoLongerRuns()
    {
        var original = NewTask("Weekly", DateTimeOffset.Now.AddMinutes(-1));
        original.Frequency = ContainerScheduleFrequency.Weekly;
        Scheduler.AddTask(original);
        var file = Export("exchange secret");
        // The master password must not appear in readable form in the exported file.
        Assert.DoesNotContain("master secret", System.Text.Encoding.UTF8.GetString(file));
        // The size limit passed is exactly the file's length, which is accepted.
        Scheduler.ImportTasks(new MemoryStream(file), "exchange secret", file.Length);
        Scheduler.RemoveTask(original.Id);

        AlarmManager.DeliverDue();

        // The copy keeps the definition under new ids, and its first run is the next one after now.
        var copy = Assert.Single(Scheduler.Tasks());
        Assert.NotEqual(original.Template.Id, copy.Template.Id);
        Assert.Equal((original.Frequency, original.StartAt, original.Template.SourceTreeUri, original.Template.OutputName),
            (copy.Frequency, copy.StartAt, copy.Template.SourceTreeUri, copy.Template.OutputName));
        // Weekly from a start one minute ago: the copy does not replay the run at the start, so
        // its next run is the start plus 7 days.
        Assert.Equal(original.StartAt.LocalDateTime.AddDays(7), copy.NextRunAt!.Value.LocalDateTime);
        // The removed original's due alarm went with it: only the copy's remains, and nothing ran.
        Assert.Equal([copy.NextRunAt.Value.ToUnixTimeMilliseconds()], AlarmManager.Scheduled
            .Where(alarm => alarm.Operation.Intent.ComponentType == typeof(SchedulerAlarmReceiver)).Select(alarm => alarm.TriggerAtMillis));
        Assert.DoesNotContain(AppServices.Operations.All(), job => job.SchedulerTaskId == original.Id.ToString());
    }

    [Fact]
    public void WrongPasswordAndOversizedFileAreRefused()
    {
        Scheduler.AddTask(NewTask("Guarded", DateTimeOffset.Now.AddDays(1)));
        var file = Export("exchange secret");

        var wrong = Assert.Throws<InvalidOperationException>(() => Scheduler.ImportTasks(new MemoryStream(file), "guess", file.Length));
        Assert.Equal(Localizer.Translate("SchedulerExchangeUnreadable"), wrong.Message);
        // A limit one byte below the file's length is refused as too large.
        var large = Assert.Throws<InvalidOperationException>(() => Scheduler.ImportTasks(new MemoryStream(file), "exchange secret", file.Length - 1));
        Assert.Equal(Localizer.Translate("SchedulerExchangeTooLarge"), large.Message);
        // Neither refused import added a task.
        Assert.Single(Scheduler.Tasks());
    }

    // A create task over its own source (one file) and output folder, with both grants taken.
    private static AndroidScheduledTask NewTask(string name, DateTimeOffset start)
    {
        // Read and write access is persisted for both folders, which the scheduler needs when a
        // run starts.
        var storage = new SafStorage(Application.Context);
        var source = DeviceFixture.Folder(name + "-src", ("notes/a.txt", "hello " + name));
        var output = DeviceFixture.Folder(name + "-out");
        foreach (var uri in new[] { source, output })
            storage.PersistAccess(AndroidUri.Parse(uri)!, ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
        return new AndroidScheduledTask
        {
            Name = name,
            Frequency = ContainerScheduleFrequency.Daily,
            StartAt = start,
            Template = new AndroidOperation
            {
                Kind = AndroidOperationKind.Create,
                SourceTreeUri = source,
                OutputTreeUri = output,
                OutputName = name + ".lbx",
                MasterPassword = "master secret",
                Layers = [new AndroidLayer { Index = 1, AlgorithmId = "AES-256-GCM", Key = "layer secret" }]
            }
        };
    }

    private static byte[] Export(string password)
    {
        using var output = new MemoryStream();
        Scheduler.ExportTasks(output, password);
        return output.ToArray();
    }

    private static AndroidScheduledTask? Find(Guid id) => Scheduler.Tasks().FirstOrDefault(task => task.Id == id);

    // The job reports back to its task when it ends, in the background.
    private static AndroidScheduledTask WaitForResult(Guid id)
    {
        // Waits up to 60 s in 100 ms steps until the task records either a success or a failure.
        for (var waited = 0; waited < 60_000; waited += 100)
        {
            if (Find(id) is { } task && (task.LastSuccessAt ?? task.LastFailureAt) is not null) return task;
            Thread.Sleep(100);
        }
        throw new TimeoutException("The scheduled run did not finish.");
    }
}
