// Stands in for the Android platform: Context, whose private folders live under HostDevice.DataDirectory.
// Every Context shares the one device's state, so Activity and Service derive from it with nothing to wrap.
using Android.App;

namespace Android.Content;

public class Context : Java.Lang.Object
{
    public const string NotificationService = "notification";
    public const string AlarmService = "alarm";
    public const string ClipboardService = "clipboard";

    private static readonly ContentResolver Resolver = new();
    private static readonly Dictionary<string, Java.Lang.Object> SystemServices = new()
    {
        [NotificationService] = new NotificationManager(),
        [AlarmService] = new AlarmManager(),
        [ClipboardService] = new ClipboardManager()
    };
    // A started service lives here until it stops itself, as Android keeps one instance per class.
    private static readonly Dictionary<Type, Service> RunningServices = [];
    private static int _lastStartId;

    public virtual Context? ApplicationContext => global::Android.App.Application.Context;

    public virtual Java.IO.File? FilesDir => Folder("files");

    public virtual Java.IO.File? CacheDir => Folder("cache");

    public virtual ContentResolver? ContentResolver => Resolver;

    public virtual string? PackageName => "lockbox.app";

    public virtual ISharedPreferences? GetSharedPreferences(string? name, FileCreationMode mode)
        => SharedPreferences.Open(Path.Combine(HostDevice.DataDirectory, "shared_prefs", name + ".json"));

    public virtual Java.Lang.Object? GetSystemService(string name) => SystemServices.GetValueOrDefault(name);

    public virtual void StartActivity(Intent intent)
    {
        lock (HostDevice.StartedActivities) HostDevice.StartedActivities.Add(intent);
    }

    public virtual void StartForegroundService(Intent service) => StartService(service);

    // Runs on the caller's thread. The service's code runs outside the lock, because a service may stop
    // itself from a worker thread that holds the service's own locks.
    public virtual void StartService(Intent service)
    {
        Service? instance, created = null;
        int startId;
        lock (RunningServices)
        {
            if (!RunningServices.TryGetValue(service.ComponentType!, out instance))
                RunningServices[service.ComponentType!] = instance = created = (Service)Activator.CreateInstance(service.ComponentType!, true)!;
            startId = ++_lastStartId;
        }
        created?.OnCreate();
        instance.OnStartCommand(service, 0, startId);
    }

    internal static void Stopped(Service service)
    {
        lock (RunningServices)
        {
            if (RunningServices.GetValueOrDefault(service.GetType()) != service) return;
            RunningServices.Remove(service.GetType());
        }
        service.OnDestroy();
    }

    private static Java.IO.File Folder(string name)
    {
        var path = Path.Combine(global::Android.App.HostDevice.DataDirectory, name);
        Directory.CreateDirectory(path);
        return new Java.IO.File(path);
    }
}
