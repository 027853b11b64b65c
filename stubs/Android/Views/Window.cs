// Stands in for the Android platform: the activity's window, whose flags and colours change nothing here.
using Android.Graphics;

namespace Android.Views;

[Flags]
public enum WindowManagerFlags
{
    Secure = 0x2000
}

[Flags]
public enum SoftInput
{
    AdjustResize = 0x10
}

public class Window : Java.Lang.Object
{
    public virtual void AddFlags(WindowManagerFlags flags) { }

    public virtual void SetStatusBarColor(Color color) { }
}

public class WindowInsets : Java.Lang.Object
{
    public Insets? GetInsets(int typeMask) => new(0, 0, 0, 0);

    public sealed class Type : Java.Lang.Object
    {
        public static int SystemBars() => 0x7;

        public static int DisplayCutout() => 0x80;
    }
}
