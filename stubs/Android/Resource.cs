// Stands in for the Android platform: the framework's resource ids (android.R) that LockBox names.
namespace Android;

public sealed class Resource
{
    public sealed class Attribute
    {
        public const int ProgressBarStyleHorizontal = 0x01010078;
    }

    public sealed class Drawable
    {
        public const int IcLockIdleAlarm = 0x0108002e;
        public const int StatSysDownload = 0x01080081;
    }

    public sealed class Layout
    {
        public const int SimpleSpinnerDropDownItem = 0x01090009;
    }
}
