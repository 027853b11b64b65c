// Stands in for the Android platform: Activity, whose lifecycle the host program (stubs/AndroidHost) drives.
using System.Runtime.CompilerServices;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;

// The host calls the lifecycle and reads what was shown through internal members, so the app sees only Android's API.
[assembly: InternalsVisibleTo("AndroidHost")]

namespace Android.App;

public class Activity : Context
{
    public virtual Intent? Intent { get; set; }

    public virtual Window? Window { get; } = new();

    public virtual Resources? Resources { get; } = new();

    public virtual bool IsFinishing { get; private set; }

    public virtual bool IsDestroyed { get; private set; }

    internal View? ContentView { get; private set; }

    // The picker (or other activity) that was asked for a result and not yet answered.
    internal (Intent Intent, int RequestCode)? PendingRequest { get; private set; }

    public virtual void SetContentView(View? view) => ContentView = view;

    public virtual void Finish() => IsFinishing = true;

    public virtual void OnBackPressed() => Finish();

    public virtual void StartActivityForResult(Intent? intent, int requestCode) => PendingRequest = (intent!, requestCode);

    // The stand-in plays an Android older than the runtime permissions LockBox asks for, which are granted at install.
    public Permission CheckSelfPermission(string permission) => Permission.Granted;

    public void RequestPermissions(string[] permissions, int requestCode) { }

    public void RunOnUiThread(Action action) => new Handler(Looper.MainLooper!).Post(action);

    protected virtual void OnCreate(Bundle? savedInstanceState) { }

    protected virtual void OnResume() { }

    protected virtual void OnNewIntent(Intent? intent) { }

    protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent? data) { }

    protected virtual void OnDestroy() { }

    internal void PerformCreate() => OnCreate(null);

    internal void PerformResume() => OnResume();

    internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);

    internal void DispatchActivityResult(Result resultCode, Intent? data)
    {
        var requestCode = PendingRequest!.Value.RequestCode;
        PendingRequest = null;
        OnActivityResult(requestCode, resultCode, data);
    }

    // A destroyed activity's dialogs go with its window.
    internal void PerformDestroy()
    {
        OnDestroy();
        IsDestroyed = true;
        AlertDialog.Open.Clear();
    }
}
