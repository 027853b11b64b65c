// Stands in for the Android platform: Service, created and driven by Context.StartService on the caller's thread.
using Android.Content;
using Android.OS;

namespace Android.App;

public enum StartCommandResult
{
    Sticky = 1,
    NotSticky = 2
}

/// <summary>
/// Android defines Redelivery and Retry here; this stub names no flags at all.
/// </summary>
[Flags]
public enum StartCommandFlags
{
}

[Flags]
public enum StopForegroundFlags
{
    Remove = 1
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class ServiceAttribute : Attribute
{
    public bool Exported { get; set; }
}

public abstract class Service : Context
{
    private int? _foregroundId;

    public virtual void OnCreate()
    {
    }

    public virtual StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
        => StartCommandResult.Sticky;

    public abstract IBinder? OnBind(Intent? intent);

    public virtual void OnDestroy()
    {
    }

    public void StopSelf() => Stopped(this);

    public void StartForeground(int id, Notification notification)
    {
        _foregroundId = id;
        NotificationManager.Posted[id] = notification;
    }

    public void StopForeground(StopForegroundFlags flags)
    {
        if (flags.HasFlag(StopForegroundFlags.Remove) && _foregroundId is { } id) NotificationManager.Posted.TryRemove(id, out _);
        _foregroundId = null;
    }
}
