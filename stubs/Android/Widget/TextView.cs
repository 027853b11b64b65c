// Stands in for the Android platform: text views, fields, buttons and check boxes, keeping what the host prints.
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Views;

namespace Android.Widget;

public class TextView(Context? context) : View(context)
{
    private string _text = "";
    private IInputFilter[] _filters = [];

    public event EventHandler<TextChangedEventArgs>? TextChanged;

    // Filters apply to whatever sets the text, as TextView.setText runs them too; watchers hear every set.
    public string? Text
    {
        get => _text;
        set
        {
            var before = _text.Length;
            // Only length filters are applied here, and any other IInputFilter passed to
            // SetFilters has no effect; Android's setText runs every filter.
            _text = _filters.OfType<InputFilterLengthFilter>()
                .Aggregate(value ?? "", (text, filter) => text.Length > filter.Max ? text[..filter.Max] : text);
            TextChanged?.Invoke(this, new TextChangedEventArgs(_text, 0, before, _text.Length));
        }
    }

    public string? Hint { get; set; }

    public InputTypes InputType { get; set; } = InputTypes.ClassText;

    public float TextSize { get; set; }

    public GravityFlags Gravity { get; set; }

    public void SetFilters(IInputFilter[]? filters) => _filters = filters ?? [];

    /// <summary>
    /// These styling setters do nothing in this stub; on Android they change how the view is drawn.
    /// </summary>
    public void SetTextColor(Color color) { }

    public void SetTypeface(Typeface? tf, TypefaceStyle style) { }

    public void SetMinHeight(int minPixels) { }

    public void SetAllCaps(bool allCaps) { }

    public void SetSingleLine(bool singleLine) { }

    public void SetMinLines(int minLines) { }
}

public class EditText(Context? context) : TextView(context);

public class Button(Context? context) : TextView(context);

public class CompoundButton(Context? context) : Button(context)
{
    private bool _checked;

    public event EventHandler<CheckedChangeEventArgs>? CheckedChange;

    // Only a change is announced, as OnCheckedChangeListener hears it.
    public bool Checked
    {
        get => _checked;
        set
        {
            if (_checked == value) return;
            _checked = value;
            CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
        }
    }

    public void Toggle() => Checked = !Checked;

    public override bool PerformClick()
    {
        Toggle();
        return base.PerformClick();
    }

    public class CheckedChangeEventArgs(bool isChecked) : EventArgs
    {
        public bool IsChecked { get; } = isChecked;
    }
}

public class CheckBox(Context? context) : CompoundButton(context);
