// Stands in for the Android platform: the layouts and the progress bar the screens are built from.
using Android.Content;
using Android.Util;
using Android.Views;

namespace Android.Widget;

public enum Orientation
{
    Horizontal = 0,
    Vertical = 1
}

public class LinearLayout(Context? context) : ViewGroup(context)
{
    public Orientation Orientation { get; set; }

    public void SetGravity(GravityFlags gravity) { }

    public new class LayoutParams : MarginLayoutParams
    {
        public LayoutParams(int width, int height) : base(width, height) { }

        public LayoutParams(int width, int height, float weight) : base(width, height) { }
    }
}

public class ScrollView(Context? context) : ViewGroup(context)
{
    public bool FillViewport { get; set; }
}

public class ProgressBar : View
{
    private int _progress;

    // The style (a horizontal bar) changes only how it would be drawn.
    public ProgressBar(Context? context, IAttributeSet? attrs, int defStyleAttr) : base(context) { }

    public int Max { get; set; } = 100;

    // Kept within 0..Max, as Android does.
    public int Progress
    {
        get => _progress;
        set => _progress = Math.Clamp(value, 0, Max);
    }
}
