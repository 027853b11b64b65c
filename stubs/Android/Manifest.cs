// Stands in for the Android platform: the permission names (android.Manifest.permission) LockBox uses.
namespace Android;

public sealed class Manifest
{
    public sealed class Permission
    {
        public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
    }
}
