using Android.App;
using LockBox.Android;

namespace LockBox.Tests;

/// <summary>
/// Starts the stand-in device once per test process, as the host does, and gives each test its own
/// folders under STORAGE_DIR.
/// </summary>
internal static class DeviceFixture
{
    private static readonly Lazy<string> Root = new(() =>
    {
        var root = Path.Combine(Path.GetTempPath(), "lockbox-tests-" + Guid.NewGuid().ToString("N"));
        HostDevice.Start(Path.Combine(root, "data"), Path.Combine(root, "storage"));
        AppServices.Initialize(Application.Context);
        return root;
    });

    public static void Start() => _ = Root.Value;

    /// <summary>Makes STORAGE_DIR/name (with the given files) and returns its tree URI.</summary>
    public static string Folder(string name, params (string Path, string Text)[] files)
    {
        Start();
        var path = Path.Combine(HostDevice.StorageDirectory, name);
        Directory.CreateDirectory(path);
        foreach (var (file, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(path, file))!);
            File.WriteAllText(Path.Combine(path, file), text);
        }
        return TreeUri(name);
    }

    public static string TreeUri(string name)
        => "content://com.android.externalstorage.documents/tree/" + Uri.EscapeDataString("primary:" + name);

    public static string StoragePath(string name) => Path.Combine(HostDevice.StorageDirectory, name);
}
