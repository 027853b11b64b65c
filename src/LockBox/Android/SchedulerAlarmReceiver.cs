using Android.Content;

namespace LockBox.Android;

/// <summary>
/// Receives the scheduler's alarm. It may be the first component of a fresh process, so it sets
/// up the services first; the work only enqueues jobs, so it runs inline.
/// </summary>
[BroadcastReceiver(Enabled = true, Exported = false)]
internal sealed class SchedulerAlarmReceiver : BroadcastReceiver
{
    public override void OnReceive(Context? context, Intent? intent)
    {
        AppServices.Initialize(context!);
        AppServices.Scheduler.RunDueTasks();
    }
}
