// Stands in for the Android platform: SharedPreferences, one JSON file per name under DATA_DIR/shared_prefs.
using System.Text.Json;

namespace Android.Content;

public enum FileCreationMode
{
    Private = 0
}

public interface ISharedPreferences
{
    string? GetString(string key, string? defValue);
    ISharedPreferencesEditor? Edit();
}

public interface ISharedPreferencesEditor
{
    ISharedPreferencesEditor? PutString(string key, string? value);
    void Apply();
    bool Commit();
}

// Values stay JSON elements, so the file keeps their kinds across a restart. Edits reach the shared values
// at once and the file on Apply or Commit, which is all LockBox's one-key edits can tell apart.
internal sealed class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
{
    // One instance per file, so every GetSharedPreferences of a name sees the same values.
    private static readonly Dictionary<string, SharedPreferences> Instances = [];
    private readonly string _path;
    private readonly Dictionary<string, JsonElement> _values;

    private SharedPreferences(string path)
    {
        _path = path;
        _values = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllBytes(path))! : [];
    }

    public static SharedPreferences Open(string path)
    {
        lock (Instances)
        {
            if (!Instances.TryGetValue(path, out var preferences)) Instances[path] = preferences = new SharedPreferences(path);
            return preferences;
        }
    }

    public string? GetString(string key, string? defValue) => Get(key) is { ValueKind: JsonValueKind.String } value ? value.GetString() : defValue;
    public ISharedPreferencesEditor? Edit() => this;
    public ISharedPreferencesEditor? PutString(string key, string? value) => value is null ? Remove(key) : Put(key, value);

    public ISharedPreferencesEditor? Remove(string key)
    {
        lock (_values) _values.Remove(key);
        return this;
    }

    public bool Commit()
    {
        lock (_values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllBytes(_path, JsonSerializer.SerializeToUtf8Bytes(_values));
        }
        return true;
    }

    public void Apply() => Commit();

    private JsonElement? Get(string key)
    {
        lock (_values) return _values.TryGetValue(key, out var value) ? value : null;
    }

    private SharedPreferences Put<T>(string key, T value)
    {
        lock (_values) _values[key] = JsonSerializer.SerializeToElement(value);
        return this;
    }
}
