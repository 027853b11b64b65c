// Stands in for the Android platform: what a dialog button's handler gets (Which is -1 positive, -2 negative, -3 neutral).
namespace Android.Content;

public class DialogClickEventArgs(int which) : EventArgs
{
    public int Which { get; } = which;
}
