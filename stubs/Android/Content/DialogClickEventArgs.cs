// Stands in for the Android platform: what a dialog button's handler gets.
namespace Android.Content;

public class DialogClickEventArgs(int which) : EventArgs;
