// Stands in for the Android platform: java.security's KeyStore, here always the AndroidKeyStore, whose AES keys
// are kept in one file under DATA_DIR (the device's key store) so they outlive the process.
using System.Text.Json;
using Android.App;

namespace Java.Security;

public interface IKey
{
}

public class KeyStore : Java.Lang.Object
{
    private static readonly object FileLock = new();

    private static string KeyFile => Path.Combine(HostDevice.DataDirectory, "android_keystore.json");

    public static KeyStore? GetInstance(string type) => new();

    // The device's store needs no loading; Android requires the call.
    public void Load(object? param)
    {
    }

    public bool ContainsAlias(string alias) => Keys(_ => { }).ContainsKey(alias);

    public IKey? GetKey(string alias, char[]? password) => Keys(_ => { }).TryGetValue(alias, out var material) ? new SecretKey(material) : null;

    internal static IKey Store(string alias, byte[] material)
    {
        Keys(keys => keys[alias] = material);
        return new SecretKey(material);
    }

    private static Dictionary<string, byte[]> Keys(Action<Dictionary<string, byte[]>> change)
    {
        lock (FileLock)
        {
            var keys = File.Exists(KeyFile) ? JsonSerializer.Deserialize<Dictionary<string, byte[]>>(File.ReadAllBytes(KeyFile))! : [];
            change(keys);
            File.WriteAllBytes(KeyFile, JsonSerializer.SerializeToUtf8Bytes(keys));
            return keys;
        }
    }
}

internal sealed class SecretKey(byte[] material) : Java.Lang.Object, IKey
{
    public byte[] Material { get; } = material;
}
