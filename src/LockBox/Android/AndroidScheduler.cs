using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Android.App;
using Android.Content;
using Android.Provider;
using Uri = Android.Net.Uri;

namespace LockBox.Android;

/// <summary>
/// Keeps the repeating create tasks and one exact alarm for the earliest due one. The templates
/// carry passwords and layer keys, so they live only in the encrypted store and, for an export,
/// in the password-protected exchange file; Tasks() hands out copies without them.
/// </summary>
internal sealed class AndroidScheduler
{
    private readonly Context _context;
    private readonly SecureJsonStore<SchedulerState> _store;
    private readonly object _sync = new();
    private readonly SchedulerState _state;

    public AndroidScheduler(Context context)
    {
        _context = context.ApplicationContext!;
        _store = new SecureJsonStore<SchedulerState>(_context, "scheduler.secure", "LockBox.Android.Scheduler.v1");
        _state = _store.Read();
        // Alarms do not survive a reboot, so every process start arms the next one again.
        Arm();
    }

    public IReadOnlyList<AndroidScheduledTask> Tasks()
    {
        lock (_sync)
        {
            return _state.Tasks.OrderBy(task => task.NextRunAt).ThenBy(task => task.Name, StringComparer.CurrentCulture)
                .Select(task =>
                {
                    var copy = task.Copy();
                    copy.Template.ClearSecrets();
                    return copy;
                }).ToList();
        }
    }

    public void AddTask(AndroidScheduledTask task)
    {
        lock (_sync)
        {
            task.NextRunAt = task.StartAt;
            _state.Tasks.Add(task.Copy());
            SaveAndArm();
        }
    }

    public void RemoveTask(Guid id)
    {
        lock (_sync)
        {
            _state.Tasks.RemoveAll(task => task.Id == id);
            SaveAndArm();
        }
    }

    // Before Android 12 exact alarms need no permission; from 12 the user may withhold it.
    public bool CanUseExactAlarms()
        => !OperatingSystem.IsAndroidVersionAtLeast(31) || Alarms.CanScheduleExactAlarms();

    public void OpenExactAlarmSettings(Context context)
    {
        if (!OperatingSystem.IsAndroidVersionAtLeast(31)) return;
        context.StartActivity(new Intent(Settings.ActionRequestScheduleExactAlarm)
            .SetData(Uri.Parse("package:" + context.PackageName)));
    }

    // The alarm permission may have changed while the app was away, so the alarm is set anew.
    public void RefreshStatus()
    {
        lock (_sync) Arm();
    }

    public void RunDueTasks()
    {
        var now = DateTimeOffset.Now;
        var storage = new SafStorage(_context);
        var runs = new List<AndroidOperation>();
        lock (_sync)
        {
            foreach (var task in _state.Tasks.Where(task => task.Enabled && task.NextRunAt <= now))
            {
                var template = task.Template;
                if (storage.HasPersistedAccess(template.SourceTreeUri, true, template.DeleteSourceAfterSuccess)
                    && storage.HasPersistedAccess(template.OutputTreeUri, false, true))
                {
                    var run = template.Copy();
                    run.Id = Guid.NewGuid();
                    run.Kind = AndroidOperationKind.Create;
                    run.CreatedAt = now;
                    run.SchedulerTaskId = task.Id.ToString();
                    run.LicenseEdition = AndroidLicenseManager.Current.Edition;
                    run.OutputName = Path.GetFileNameWithoutExtension(template.OutputName)
                        + now.ToString("-yyyyMMdd-HHmm", CultureInfo.InvariantCulture)
                        + Path.GetExtension(template.OutputName);
                    runs.Add(run);
                    task.LastRunAt = now;
                }
                else
                {
                    task.SkippedRuns++;
                    task.LastError = Localizer.Translate("SchedulerRunSkippedNoAccess");
                    Notify(task, "SchedulerRunSkippedTitle");
                }

                var (next, missed) = NextRun(task, task.NextRunAt!.Value, now);
                task.NextRunAt = next;
                task.SkippedRuns += missed;
            }
            SaveAndArm();
        }

        // Enqueued after the lock is released, so the scheduler's lock is never held while the job
        // service and its repository take theirs.
        foreach (var run in runs) OperationService.Enqueue(_context, run);
    }

    public void RecordRunResult(Guid taskId, AndroidOperation finished)
    {
        lock (_sync)
        {
            var task = _state.Tasks.Find(task => task.Id == taskId);
            if (task is null) return;
            if (finished.Status == AndroidOperationStatus.Completed)
            {
                task.LastSuccessAt = DateTimeOffset.Now;
                task.LastError = null;
            }
            else
            {
                task.LastFailureAt = DateTimeOffset.Now;
                task.LastError = finished.Error ?? finished.Message;
                Notify(task, "SchedulerRunFailedTitle");
            }
            _store.Write(_state);
        }
    }

    public void ExportTasks(Stream output, string password)
    {
        var file = new ExchangeFile
        {
            Version = 1,
            Salt = RandomNumberGenerator.GetBytes(16),
            Nonce = RandomNumberGenerator.GetBytes(12)
        };
        var key = DeriveKey(password, file.Salt);
        byte[] plain;
        lock (_sync) plain = JsonSerializer.SerializeToUtf8Bytes(_state.Tasks);
        try
        {
            file.Ciphertext = ContainerEngine.Seal(key, file.Nonce, plain);
            JsonSerializer.Serialize(output, file);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public int ImportTasks(Stream input, string password, int maxBytes)
    {
        // Read in chunks and refused as soon as the limit is passed, so a huge file is never
        // loaded whole.
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        for (int read; (read = input.Read(chunk)) > 0; buffer.Write(chunk, 0, read))
            if (buffer.Length + read > maxBytes)
                throw new InvalidOperationException(Localizer.Translate("SchedulerExchangeTooLarge"));

        List<AndroidScheduledTask> imported;
        byte[]? key = null;
        byte[]? plain = null;
        try
        {
            var file = JsonSerializer.Deserialize<ExchangeFile>(buffer.ToArray());
            if (file is not
                { Version: 1, Salt.Length: 16, Nonce.Length: 12, Ciphertext.Length: >= ContainerEngine.TagSize })
                throw new JsonException();
            key = DeriveKey(password, file.Salt);
            plain = ContainerEngine.Unseal(key, file.Nonce, file.Ciphertext);
            imported = JsonSerializer.Deserialize<List<AndroidScheduledTask>>(plain) ?? [];
        }
        catch (Exception exception) when (exception is JsonException or CryptographicException)
        {
            // A wrong password and a file that is no exchange file look the same to the user.
            throw new InvalidOperationException(Localizer.Translate("SchedulerExchangeUnreadable"));
        }
        finally
        {
            if (key is not null) CryptographicOperations.ZeroMemory(key);
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
        }

        var now = DateTimeOffset.Now;
        lock (_sync)
        {
            foreach (var source in imported)
            {
                // Only the definition comes over; the run history belongs to the other device.
                var task = new AndroidScheduledTask
                {
                    Name = source.Name,
                    Frequency = source.Frequency,
                    StartAt = source.StartAt,
                    Enabled = source.Enabled,
                    Template = source.Template.Copy()
                };
                task.Template.Id = Guid.NewGuid();
                task.NextRunAt = task.StartAt > now ? task.StartAt : NextRun(task, now, now).Next;
                _state.Tasks.Add(task);
            }
            SaveAndArm();
        }
        return imported.Count;
    }

    private AlarmManager Alarms => (AlarmManager)_context.GetSystemService(Context.AlarmService)!;

    private void SaveAndArm()
    {
        _store.Write(_state);
        Arm();
    }

    private void Arm()
    {
        var intent = PendingIntent.GetBroadcast(_context, 0, new Intent(_context, typeof(SchedulerAlarmReceiver)),
            PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable)!;
        var next = _state.Tasks.Where(task => task.Enabled).Min(task => task.NextRunAt);
        if (next is null)
            Alarms.Cancel(intent);
        else if (CanUseExactAlarms())
            Alarms.SetExactAndAllowWhileIdle(AlarmType.RtcWakeup, next.Value.ToUnixTimeMilliseconds(), intent);
        else
            // Without the permission an exact alarm throws; an inexact one still runs the task, late.
            Alarms.SetAndAllowWhileIdle(AlarmType.RtcWakeup, next.Value.ToUnixTimeMilliseconds(), intent);
    }

    // Runs are counted from StartAt in local wall-clock time, so a monthly task keeps its day
    // (31 Jan, 28 Feb, 31 Mar) and a daily one its hour across daylight saving. Returns the first
    // run after `now` and how many runs after `due` it passed.
    private static (DateTimeOffset Next, int Missed) NextRun(
        AndroidScheduledTask task,
        DateTimeOffset due,
        DateTimeOffset now)
    {
        var start = task.StartAt.LocalDateTime;
        var missed = 0;
        for (var index = 1; ; index++)
        {
            var at = new DateTimeOffset(task.Frequency switch
            {
                ContainerScheduleFrequency.Daily => start.AddDays(index),
                ContainerScheduleFrequency.Weekly => start.AddDays(7 * index),
                _ => start.AddMonths(index)
            });
            if (at > now) return (at, missed);
            if (at > due) missed++;
        }
    }

    private void Notify(AndroidScheduledTask task, string titleKey)
    {
        var manager = (NotificationManager)_context.GetSystemService(Context.NotificationService)!;
        manager.Notify(task.Id.GetHashCode(), new Notification.Builder(_context, NotificationChannels.Scheduler)
            .SetContentTitle(Localizer.Translate(titleKey, task.Name))
            .SetContentText(task.LastError)
            .SetSmallIcon(global::Android.Resource.Drawable.IcLockIdleAlarm)
            .SetAutoCancel(true)
            .Build());
    }

    private static byte[] DeriveKey(string password, byte[] salt)
    {
        // The templates hold every secret of the tasks, so they never leave without a password.
        if (string.IsNullOrEmpty(password))
            throw new InvalidOperationException(Localizer.Translate("SchedulerExchangePasswordRequired"));
        return ContainerEngine.DeriveKey(password, salt, 32);
    }

    private sealed class SchedulerState
    {
        public List<AndroidScheduledTask> Tasks { get; set; } = [];
    }

    private sealed class ExchangeFile
    {
        public int Version { get; set; }
        public byte[] Salt { get; set; } = [];
        public byte[] Nonce { get; set; } = [];
        public byte[] Ciphertext { get; set; } = [];
    }
}
