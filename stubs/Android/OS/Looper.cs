// Stands in for the Android platform: the main looper is a queue of timed callbacks that any thread posts to
// and the host's thread runs, so the app's UI code runs on one thread as it does on a device.
namespace Android.OS;

public sealed class Looper : Java.Lang.Object
{
    private readonly List<(long Due, long Order, Action Action)> _queue = [];
    private long _posted;

    private Looper()
    {
    }

    public static Looper? MainLooper { get; } = new();

    private static Looper Main => MainLooper!;

    private static long Now => Environment.TickCount64;

    // Not Android API: runs, on the calling thread, every callback due by now in the order it was due;
    // callbacks these post for later wait for the next run. Returns how many ran.
    public static int RunDue()
    {
        var cutoff = Now;
        var count = 0;
        while (Main.TakeDue(cutoff) is { } action)
        {
            action();
            count++;
        }
        return count;
    }

    // Not Android API: runs the queue for the given real time, sleeping until a callback is due or posted.
    public static void RunFor(TimeSpan span)
    {
        var end = Now + (long)span.TotalMilliseconds;
        while (true)
        {
            RunDue();
            lock (Main._queue)
            {
                var wake = Main._queue.Count == 0 ? end : Math.Min(end, Main._queue.Min(item => item.Due));
                if (Now >= end) return;
                if (wake > Now) Monitor.Wait(Main._queue, (int)(wake - Now));
            }
        }
    }

    internal void Enqueue(Action action, long delayMillis)
    {
        lock (_queue)
        {
            _queue.Add((Now + delayMillis, _posted++, action));
            Monitor.PulseAll(_queue);
        }
    }

    private Action? TakeDue(long cutoff)
    {
        lock (_queue)
        {
            if (_queue.Count == 0) return null;
            var next = _queue.MinBy(item => (item.Due, item.Order));
            if (next.Due > cutoff) return null;
            _queue.Remove(next);
            return next.Action;
        }
    }
}

public class Handler(Looper looper) : Java.Lang.Object
{
    public bool Post(Action action) => PostDelayed(action, 0);

    public bool PostDelayed(Action action, long delayMillis)
    {
        looper.Enqueue(action, delayMillis);
        return true;
    }
}
