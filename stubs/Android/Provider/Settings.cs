// Stands in for the Android platform: the settings screens the app may ask to open.
namespace Android.Provider;

public static class Settings
{
    public const string ActionRequestScheduleExactAlarm = "android.settings.REQUEST_SCHEDULE_EXACT_ALARM";
}
