/*
 * Registers the two notification channels the app posts to, a low-importance operations channel
 * and a default-importance scheduler channel, each with a localized name and description.
 */
using Android.App;
using Android.Content;

namespace LockBox.Android;

/// <summary>Creates Android notification channels before any background work can use them.</summary>
internal static class NotificationChannels
{
    public const string Operations = "lockbox.operations";
    public const string Scheduler = "lockbox.scheduler";

    public static void EnsureCreated(Context context)
    {
        // Notification channels exist only from API level 26, so older devices skip channel setup
        // entirely and use no channel id.
        if (!OperatingSystem.IsAndroidVersionAtLeast(26)) return;
        var manager = (NotificationManager?)context.GetSystemService(Context.NotificationService);
        manager!.CreateNotificationChannel(new NotificationChannel(Operations,
            Localizer.Translate("AndroidOperationsChannelName"), NotificationImportance.Low)
        { Description = Localizer.Translate("AndroidOperationsChannelDescription") });
        manager.CreateNotificationChannel(new NotificationChannel(Scheduler,
            Localizer.Translate("AndroidSchedulerChannelName"), NotificationImportance.Default)
        { Description = Localizer.Translate("AndroidSchedulerChannelDescription") });
    }
}
