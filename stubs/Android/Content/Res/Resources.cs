// Stands in for the Android platform: the app's resources, of which the screens read only the display metrics.
using Android.Util;

namespace Android.Content.Res;

public class Resources : Java.Lang.Object
{
    public virtual DisplayMetrics? DisplayMetrics { get; } = new();
}
