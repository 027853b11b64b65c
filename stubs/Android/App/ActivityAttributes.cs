// Stands in for the Android platform: the manifest attributes of an activity and the result codes it receives.
using Android.Content.PM;
using Android.Views;

namespace Android.App;

public enum Result
{
    Canceled = 0,
    Ok = -1
}

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class ActivityAttribute : Attribute
{
    public string? Label { get; set; }
    public string? Name { get; set; }
    public string? Theme { get; set; }
    public bool MainLauncher { get; set; }
    public bool Exported { get; set; }
    public bool EnableOnBackInvokedCallback { get; set; }
    public LaunchMode LaunchMode { get; set; }
    public SoftInput WindowSoftInputMode { get; set; }
    public ConfigChanges ConfigurationChanges { get; set; }
}

/// <summary>
/// This stub drops the actions passed in, while Android's IntentFilterAttribute writes them into
/// the manifest's intent filter.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class IntentFilterAttribute(string[] actions) : Attribute
{
    public string[]? Categories { get; set; }
    public string? DataMimeType { get; set; }
    public string? DataScheme { get; set; }
    public string? DataPathPattern { get; set; }
}
