// Stands in for the Android platform: package-manager enums the manifest attributes and permission checks use.
namespace Android.Content.PM;

public enum Permission
{
    Granted = 0
}

public enum LaunchMode
{
    SingleTop = 1
}

[Flags]
public enum ConfigChanges
{
    Orientation = 0x80,
    UiMode = 0x200,
    ScreenSize = 0x400
}
