// Stands in for the Android platform: a view keeps its properties, children and handlers so the host can print
// the tree and click it. Styling and layout calls change nothing here, since nothing is drawn.
using Android.Content;
using Android.Graphics;

namespace Android.Views;

public enum ViewStates
{
    Visible = 0
}

[Flags]
public enum GravityFlags
{
    CenterVertical = 0x10
}

public enum LayoutDirection
{
    Ltr = 0,
    Rtl = 1
}

public class View : Java.Lang.Object
{
    public View(Context? context) { }

    public event EventHandler? Click;

    public string? ContentDescription { get; set; }

    public ViewStates Visibility { get; set; }

    public bool Enabled { get; set; } = true;

    public LayoutDirection LayoutDirection { get; set; }

    public ViewGroup.LayoutParams? LayoutParameters { get; set; }

    internal bool HasClickHandler => Click is not null;

    // As on Android, the listener runs whether or not the view is enabled; only a touch checks that.
    public virtual bool PerformClick()
    {
        Click?.Invoke(this, EventArgs.Empty);
        return Click is not null;
    }

    public void SetPadding(int left, int top, int right, int bottom) { }

    public virtual void SetBackgroundColor(Color color) { }

    public void SetMinimumHeight(int minHeight) { }

    public void ScrollTo(int x, int y) { }

    // The stand-in's window has no system bars or cutouts, so there are no insets to apply.
    public void SetFitsSystemWindows(bool fitSystemWindows) { }

    public void SetOnApplyWindowInsetsListener(IOnApplyWindowInsetsListener? listener) { }

    public void RequestApplyInsets() { }

    public interface IOnApplyWindowInsetsListener
    {
        WindowInsets? OnApplyWindowInsets(View? v, WindowInsets? insets);
    }
}

public class ViewGroup(Context? context) : View(context)
{
    private readonly List<View> _children = [];

    public int ChildCount => _children.Count;

    public View? GetChildAt(int index) => index >= 0 && index < _children.Count ? _children[index] : null;

    public void AddView(View? child, LayoutParams? @params)
    {
        child!.LayoutParameters = @params;
        AddView(child);
    }

    public virtual void AddView(View? child) => _children.Add(child!);

    public virtual void RemoveAllViews() => _children.Clear();

    // Sizes matter only to drawing, so none is kept.
    public class LayoutParams(int width, int height) : Java.Lang.Object
    {
        public const int MatchParent = -1;
        public const int WrapContent = -2;
    }

    public class MarginLayoutParams(int width, int height) : LayoutParams(width, height)
    {
        public void SetMargins(int left, int top, int right, int bottom) { }
    }
}
