// Stands in for the Android platform: alarms are recorded, and the host (or a test) delivers the due ones.
using Android.Content;

namespace Android.App;

public enum AlarmType
{
    RtcWakeup = 0
}

[Flags]
public enum PendingIntentFlags
{
    UpdateCurrent = 0x8000000,
    Immutable = 0x4000000
}

public class PendingIntent : Java.Lang.Object
{
    private PendingIntent(int requestCode, Intent intent) => (RequestCode, Intent) = (requestCode, intent);

    public int RequestCode { get; }
    public Intent Intent { get; }

    public static PendingIntent? GetBroadcast(Context? context, int requestCode, Intent intent, PendingIntentFlags flags) => new(requestCode, intent);

    // Android tells pending intents apart by request code and the intent without its extras.
    internal bool SameAs(PendingIntent other)
        => (RequestCode, Intent.ComponentType, Intent.Action) == (other.RequestCode, other.Intent.ComponentType, other.Intent.Action);
}

public sealed record ScheduledAlarm(long TriggerAtMillis, PendingIntent Operation);

public class AlarmManager : Java.Lang.Object
{
    public static List<ScheduledAlarm> Scheduled { get; } = [];

    public bool CanScheduleExactAlarms() => true;

    // Inexact alarms fire on time here.
    public void SetAndAllowWhileIdle(AlarmType type, long triggerAtMillis, PendingIntent operation) => SetExact(type, triggerAtMillis, operation);

    public void SetExactAndAllowWhileIdle(AlarmType type, long triggerAtMillis, PendingIntent operation) => SetExact(type, triggerAtMillis, operation);

    public void SetExact(AlarmType type, long triggerAtMillis, PendingIntent operation)
    {
        lock (Scheduled)
        {
            Cancel(operation);
            Scheduled.Add(new ScheduledAlarm(triggerAtMillis, operation));
        }
    }

    public void Cancel(PendingIntent operation)
    {
        lock (Scheduled) Scheduled.RemoveAll(alarm => alarm.Operation.SameAs(operation));
    }

    // Not Android API: fires every alarm whose time (Unix ms) has come, each to a new instance of its receiver.
    public static int DeliverDue()
    {
        List<ScheduledAlarm> due;
        lock (Scheduled)
        {
            due = Scheduled.Where(alarm => alarm.TriggerAtMillis <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()).ToList();
            Scheduled.RemoveAll(due.Contains);
        }
        foreach (var intent in due.Select(alarm => alarm.Operation.Intent))
            ((BroadcastReceiver)Activator.CreateInstance(intent.ComponentType!, true)!).OnReceive(Application.Context, intent);
        return due.Count;
    }
}
