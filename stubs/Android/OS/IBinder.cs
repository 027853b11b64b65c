// Stands in for the Android platform: the binder a bound service would return (LockBox's services are not bound).
namespace Android.OS;

public interface IBinder
{
}
