// Stands in for the Android platform: the device itself. The host program (stubs/AndroidHost) and the
// tests point it at DATA_DIR (the app's private storage) and STORAGE_DIR (the shared storage that the
// documents provider serves) before the app's code runs.
namespace Android.App;

public static class HostDevice
{
    public static string DataDirectory { get; private set; } = Path.Combine(Path.GetTempPath(), "lockbox-device", "data");
    public static string StorageDirectory { get; private set; } = Path.Combine(Path.GetTempPath(), "lockbox-device", "storage");

    // Activities the app started with StartActivity (not for a result), for the host to print.
    public static List<global::Android.Content.Intent> StartedActivities { get; } = [];

    public static void Start(string dataDirectory, string storageDirectory)
    {
        DataDirectory = Path.GetFullPath(dataDirectory);
        StorageDirectory = Path.GetFullPath(storageDirectory);
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(StorageDirectory);
    }
}
