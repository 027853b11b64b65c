// Stands in for the Android platform: notifications are recorded for the host to print and tests to read.
using System.Collections.Concurrent;
using Android.Content;

namespace Android.App;

public enum NotificationImportance
{
    Low = 2,
    Default = 3
}

public class NotificationChannel(string id, string? name, NotificationImportance importance) : Java.Lang.Object
{
    public string? Description { get; set; }
}

public class NotificationManager : Java.Lang.Object
{
    // What the status bar shows now, by notification id.
    public static ConcurrentDictionary<int, Notification> Posted { get; } = new();

    public void CreateNotificationChannel(NotificationChannel channel) { }

    public void Notify(int id, Notification? notification) => Posted[id] = notification!;
}

// Keeps what the host prints; icon, ongoing and auto-cancel change nothing here.
public class Notification : Java.Lang.Object
{
    public string? ChannelId { get; private set; }
    public string? Title { get; private set; }
    public string? Text { get; private set; }
    public int ProgressMax { get; private set; }
    public int Progress { get; private set; }
    public bool ProgressIndeterminate { get; private set; }

    public override string ToString()
        => $"[{ChannelId}] {Title}: {Text}" + (ProgressIndeterminate ? " (...)" : ProgressMax > 0 ? $" ({Progress}/{ProgressMax})" : "");

    public class Builder : Java.Lang.Object
    {
        private readonly Notification _draft;

        public Builder(Context? context, string channelId) => _draft = new Notification { ChannelId = channelId };

        public Builder SetContentTitle(string? title) => Set(() => _draft.Title = title);
        public Builder SetContentText(string? text) => Set(() => _draft.Text = text);
        public Builder SetProgress(int max, int progress, bool indeterminate)
            => Set(() => (_draft.ProgressMax, _draft.Progress, _draft.ProgressIndeterminate) = (max, progress, indeterminate));
        public Builder SetSmallIcon(int icon) => this;
        public Builder SetOngoing(bool ongoing) => this;
        public Builder SetAutoCancel(bool autoCancel) => this;
        public Builder SetOnlyAlertOnce(bool onlyAlertOnce) => this;

        // A copy, so a builder reused for the next progress step leaves the posted one alone.
        public Notification Build() => (Notification)_draft.MemberwiseClone();

        private Builder Set(Action change)
        {
            change();
            return this;
        }
    }
}
