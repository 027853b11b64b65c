// Stands in for the Android platform: a receiver that AlarmManager.DeliverDue creates for each due alarm.
namespace Android.Content;

[AttributeUsage(AttributeTargets.Class)]
public sealed class BroadcastReceiverAttribute : Attribute
{
    public bool Enabled { get; set; }
    public bool Exported { get; set; }
}

public abstract class BroadcastReceiver : Java.Lang.Object
{
    public abstract void OnReceive(Context? context, Intent? intent);
}
