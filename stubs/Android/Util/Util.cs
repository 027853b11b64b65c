// Stands in for the Android platform: the screen's metrics and the attribute set a view is inflated with.
namespace Android.Util;

public class DisplayMetrics : Java.Lang.Object
{
    // A device of baseline density, so a dp is a pixel.
    public float Density { get; set; } = 1f;
}

public interface IAttributeSet
{
}
