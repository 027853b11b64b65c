// The host program playing the device: launches the app's main activity, carries out one command a line as the
// user and the system pickers would, and answers with what changed and what the screen shows.
using System.Globalization;
using System.Reflection;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Provider;
using Android.Text;
using Android.Views;
using Android.Widget;

namespace AndroidHost;

public sealed class HostSession
{
    private const ActivityFlags PickerGrant = ActivityFlags.GrantReadUriPermission
        | ActivityFlags.GrantWriteUriPermission | ActivityFlags.GrantPersistableUriPermission;

    private readonly Type _launcher;
    private readonly StringBuilder _output = new();
    private Dictionary<int, string> _notifications = [];
    private Activity? _activity;
    private int _toasts;
    private int _started;
    private string? _clip;

    public HostSession(string dataDirectory, string storageDirectory)
    {
        HostDevice.Start(dataDirectory, storageDirectory);
        Assembly.Load("LockBox");
        var platform = typeof(Activity).Assembly.GetName().Name;
        _launcher = AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => assembly.GetReferencedAssemblies().Any(reference => reference.Name == platform))
            .SelectMany(assembly => assembly.GetTypes())
            .First(type => type.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
        Launch(new Intent("android.intent.action.MAIN"));
    }

    public bool Quit { get; private set; }

    // Returns what the command printed: a complaint ("! ...") if it could not be done, then the screen.
    public string Execute(string line)
    {
        _output.Clear();
        var (verb, rest) = Split(line.Trim());
        try { Run(verb, rest); }
        catch (HostError error) { _output.AppendLine("! " + error.Message); }
        if (Quit) return "";
        Looper.RunDue();
        if (AlarmManager.DeliverDue() > 0) Looper.RunDue();
        if (_activity is { IsFinishing: true, IsDestroyed: false }) _activity.PerformDestroy();
        PrintScreen();
        return _output.ToString();
    }

    private void Run(string verb, string rest)
    {
        var (id, argument) = Split(rest);
        switch (verb)
        {
            case "tap": Find<View>(rest).PerformClick(); break;
            case "check": Find<CompoundButton>(rest).PerformClick(); break;
            case "type": Find<EditText>(id).Text = argument; break;
            case "select":
                var spinner = Find<Spinner>(id);
                if (!int.TryParse(argument, out var position) || position < 0 || position >= (spinner.Adapter?.Count ?? 0))
                    throw new HostError($"{id} has no choice {argument}");
                spinner.Choose(position);
                break;
            case "press":
                var dialog = AlertDialog.Open.LastOrDefault() ?? throw new HostError("no dialog is open");
                var button = dialog.Buttons.FirstOrDefault(button => button.Text == rest);
                dialog.Press(button.Text is null ? throw new HostError("no button " + rest) : button.Which);
                break;
            case "pick-folder": Answer(Intent.ActionOpenDocumentTree, () => Result(DocumentsContract.BuildTreeDocumentUri(
                DocumentsContract.ExternalStorageAuthority, DocumentId(rest, true)))); break;
            case "pick-files": Answer(Intent.ActionOpenDocument, () => PickFiles(rest)); break;
            case "pick-new": Answer(Intent.ActionCreateDocument, () => PickNew(rest)); break;
            case "cancel-picker": Answer(null, () => null); break;
            case "open-file": OpenFile(rest); break;
            // The back key closes a cancelable dialog first; one that is not cancelable ignores it.
            case "back" when AlertDialog.Open.LastOrDefault() is { } top:
                if (top.Cancelable) top.Dismiss();
                break;
            case "back": Alive().OnBackPressed(); break;
            case "wait":
                if (!double.TryParse(rest, CultureInfo.InvariantCulture, out var seconds)) throw new HostError("wait takes seconds");
                // Real time passes for background jobs while the main thread runs its queue and due alarms go off.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                while (clock.Elapsed.TotalSeconds < seconds)
                {
                    Looper.RunFor(TimeSpan.FromSeconds(Math.Min(0.1, seconds - clock.Elapsed.TotalSeconds)));
                    AlarmManager.DeliverDue();
                }
                break;
            case "screen" or "": break;
            case "quit": Quit = true; break;
            default: throw new HostError("unknown command " + verb);
        }
    }

    private void Launch(Intent intent)
    {
        _activity = (Activity)Activator.CreateInstance(_launcher)!;
        _activity.Intent = intent;
        _activity.PerformCreate();
        _activity.PerformResume();
    }

    private Activity Alive() => _activity is { IsDestroyed: false } activity ? activity : throw new HostError("the app is closed");

    // Touches reach only the topmost dialog while one is open, and never a disabled view.
    private T Find<T>(string id) where T : View
    {
        var content = Alive().ContentView;
        var dialog = AlertDialog.Open.LastOrDefault();
        var view = Walk(dialog is null ? content : dialog.View).FirstOrDefault(view => view.ContentDescription == id);
        if (view is null)
            throw new HostError(dialog is not null && Walk(content).Any(view => view.ContentDescription == id) ? "a dialog is open" : "no view " + id);
        if (view is not T found) throw new HostError($"{id} is a {TypeName(view)}");
        return found.Enabled ? found : throw new HostError(id + " is disabled");
    }

    // The picker's answer (none when it is cancelled) arrives just before the activity resumes.
    private void Answer(string? action, Func<Intent?> result)
    {
        var asked = (Alive().PendingRequest ?? throw new HostError("no picker is open")).Intent.Action;
        if (action is not null && asked != action) throw new HostError("the open picker is " + asked);
        var data = result();
        Alive().DispatchActivityResult(data is null ? Android.App.Result.Canceled : Android.App.Result.Ok, data);
        Alive().PerformResume();
    }

    private static Intent Result(Android.Net.Uri? uri) => new Intent().SetData(uri).AddFlags(PickerGrant);

    private static Android.Net.Uri Document(string path)
        => DocumentsContract.BuildDocumentUri(DocumentsContract.ExternalStorageAuthority, DocumentId(path, false))!;

    // One document comes in Data, several in ClipData, as the system picker answers.
    private static Intent PickFiles(string paths)
    {
        var uris = paths.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Document).ToList();
        if (uris.Count < 2) return Result(uris.FirstOrDefault() ?? throw new HostError("name a file"));
        var clip = new ClipData(null, ["*/*"], new ClipData.Item(uris[0]));
        foreach (var uri in uris.Skip(1)) clip.AddItem(new ClipData.Item(uri));
        return new Intent { ClipData = clip }.AddFlags(PickerGrant);
    }

    private static Intent PickNew(string path)
    {
        var full = Path.Combine(HostDevice.StorageDirectory, path);
        if (!Directory.Exists(Path.GetDirectoryName(full))) throw new HostError("no folder for " + path);
        File.WriteAllBytes(full, []);
        return Result(Document(path));
    }

    // A file manager hands the document to the running activity (single top), or starts the app with it.
    private void OpenFile(string path)
    {
        var intent = new Intent(Intent.ActionView).SetData(Document(path)).AddFlags(ActivityFlags.GrantReadUriPermission);
        if (_activity is not { IsDestroyed: false } activity)
        {
            Launch(intent);
            return;
        }
        // Unlike Android, which always pauses an activity before it receives a new intent, the
        // running activity is not paused first.
        activity.PerformNewIntent(intent);
        activity.PerformResume();
    }

    private static string DocumentId(string path, bool folder)
    {
        var full = Path.GetFullPath(Path.Combine(HostDevice.StorageDirectory, path));
        var relative = Path.GetRelativePath(HostDevice.StorageDirectory, full).Replace('\\', '/');
        if (relative.StartsWith("..") || (folder ? !Directory.Exists(full) : !File.Exists(full)))
            throw new HostError((folder ? "no folder " : "no file ") + path);
        return "primary:" + (relative == "." ? "" : relative);
    }

    private void PrintScreen()
    {
        lock (Toast.Shown)
        {
            foreach (var text in Toast.Shown.Skip(_toasts)) Line("(toast) " + text);
            _toasts = Toast.Shown.Count;
        }
        lock (HostDevice.StartedActivities)
        {
            foreach (var intent in HostDevice.StartedActivities.Skip(_started)) Line("(started) " + intent.Action);
            _started = HostDevice.StartedActivities.Count;
        }
        var posted = NotificationManager.Posted.ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
        foreach (var (id, text) in posted.OrderBy(pair => pair.Key))
            if (_notifications.GetValueOrDefault(id) != text) Line($"(notification {id}) {text}");
        foreach (var id in _notifications.Keys.Except(posted.Keys).Order()) Line($"(notification {id} removed)");
        _notifications = posted;
        var clip = ((ClipboardManager)Application.Context.GetSystemService(Context.ClipboardService)!).PrimaryClip?.GetItemAt(0)?.Text;
        if (clip != _clip) Line("(clipboard) " + clip);
        _clip = clip;

        if (_activity is not { IsDestroyed: false } activity)
        {
            Line("(app closed)");
            return;
        }
        foreach (var view in Walk(activity.ContentView)) Describe(view, "");
        foreach (var dialog in AlertDialog.Open)
        {
            var title = string.IsNullOrEmpty(dialog.Title) ? "" : dialog.Title + ": ";
            var buttons = dialog.Buttons.OrderByDescending(button => button.Which).Select(button => $" [{button.Text}]");
            Line("(dialog) " + Escape(title + dialog.Message) + string.Concat(buttons));
            foreach (var view in Walk(dialog.View)) Describe(view, "  ");
        }
    }

    // One line a view; layouts print only when they take clicks, and password fields are masked.
    private void Describe(View view, string indent)
    {
        var state = view switch
        {
            EditText field => " = " + (field.InputType.HasFlag(InputTypes.TextVariationPassword) && field.Text != "" ? "****" : field.Text),
            CompoundButton box => (box.Checked ? " [x] \"" : " [ ] \"") + Escape(box.Text) + "\"",
            TextView text => " \"" + Escape(text.Text) + "\"",
            Spinner { SelectedItemPosition: var position } spinner
                => " = " + (position < 0 ? "(none)" : $"{spinner.Adapter!.GetItem(position)} ({position})"),
            ProgressBar bar => $" {bar.Progress}/{bar.Max}",
            ViewGroup group when !group.HasClickHandler => null,
            _ => ""
        };
        if (state is null) return;
        var id = string.IsNullOrEmpty(view.ContentDescription) ? "" : " " + view.ContentDescription;
        Line($"{indent}[{TypeName(view)}]{id}{state}{(view.Enabled ? "" : " (disabled)")}");
    }

    private static IEnumerable<View> Walk(View? view)
    {
        if (view is null || view.Visibility != ViewStates.Visible) yield break;
        yield return view;
        for (var index = 0; index < (view as ViewGroup)?.ChildCount; index++)
            foreach (var child in Walk(((ViewGroup)view).GetChildAt(index))) yield return child;
    }

    // The app's own subclasses print as the platform view they extend.
    private static string TypeName(View view)
    {
        var type = view.GetType();
        while (type.Namespace is not ("Android.Widget" or "Android.Views")) type = type.BaseType!;
        return type.Name;
    }

    private static string Escape(string? text) => (text ?? "").Replace("\n", "\\n");

    private void Line(string text) => _output.AppendLine(text.TrimEnd());

    private static (string Head, string Tail) Split(string text)
    {
        var space = text.IndexOf(' ');
        return space < 0 ? (text, "") : (text[..space], text[(space + 1)..]);
    }

    private sealed class HostError(string message) : Exception(message);
}
