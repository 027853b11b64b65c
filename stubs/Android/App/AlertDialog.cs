// Stands in for the Android platform: dialogs are recorded while they show; the host prints the open ones and
// presses their buttons.
using Android.Content;
using Android.Views;

namespace Android.App;

public class AlertDialog : Java.Lang.Object
{
    private AlertDialog() { }

    // Open dialogs, the topmost last.
    internal static List<AlertDialog> Open { get; } = [];

    internal string? Title { get; private set; }
    internal string? Message { get; private set; }
    internal bool Cancelable { get; private set; } = true;
    internal View? View { get; }
    internal List<(string Text, int Which, EventHandler<DialogClickEventArgs>? Handler)> Buttons { get; } = [];

    public bool IsShowing => Open.Contains(this);

    public void Show()
    {
        if (!IsShowing) Open.Add(this);
    }

    public void Dismiss() => Open.Remove(this);

    // A button closes the dialog and then runs its handler, which may show the next one.
    internal void Press(int which)
    {
        Dismiss();
        Buttons.First(button => button.Which == which).Handler?.Invoke(this, new DialogClickEventArgs(which));
    }

    public class Builder : Java.Lang.Object
    {
        private readonly AlertDialog _dialog = new();

        // The dialog shows over whichever activity is on screen; the stand-in has one.
        public Builder(Context context) { }

        public Builder? SetTitle(string? title) => Set(() => _dialog.Title = title);
        public Builder? SetMessage(string? message) => Set(() => _dialog.Message = message);
        public Builder? SetCancelable(bool cancelable) => Set(() => _dialog.Cancelable = cancelable);
        public Builder? SetPositiveButton(string? text, EventHandler<DialogClickEventArgs>? handler) => Button(text, -1, handler);
        public Builder? SetNegativeButton(string? text, EventHandler<DialogClickEventArgs>? handler) => Button(text, -2, handler);

        public AlertDialog? Create() => _dialog;

        public AlertDialog? Show()
        {
            _dialog.Show();
            return _dialog;
        }

        // Setting a button again replaces it, as each of the three has one slot.
        private Builder Button(string? text, int which, EventHandler<DialogClickEventArgs>? handler) => Set(() =>
        {
            _dialog.Buttons.RemoveAll(button => button.Which == which);
            _dialog.Buttons.Add((text ?? "", which, handler));
        });

        private Builder Set(Action change)
        {
            change();
            return this;
        }
    }
}
