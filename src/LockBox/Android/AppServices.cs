using Android.Content;

namespace LockBox.Android;

/// <summary>
/// The process-wide services. An activity, the job service and the alarm receiver can each be the
/// first component a process starts, so each of them calls Initialize.
/// </summary>
internal static class AppServices
{
    private static readonly object Sync = new();
    private static bool _initialized;

    public static OperationRepository Operations { get; private set; } = null!;

    public static AndroidScheduler Scheduler { get; private set; } = null!;

    public static void Initialize(Context context)
    {
        lock (Sync)
        {
            if (_initialized) return;
            var application = context.ApplicationContext!;
            // Localizer comes first because every later step may produce localized text.
            Localizer.Initialize(application);
            NotificationChannels.EnsureCreated(application);
            AndroidLicenseManager.Initialize(application);
            OperationRecoveryService.Initialize(application);
            Operations = new OperationRepository(application);
            Scheduler = new AndroidScheduler(application);
            _initialized = true;
        }
    }
}
