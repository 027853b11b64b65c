// Stands in for the Android platform: the spinner and the adapter that gives its choices.
using Android.Content;
using Android.Views;

namespace Android.Widget;

public interface ISpinnerAdapter
{
    int Count { get; }

    object? GetItem(int position);
}

public class ArrayAdapter<T> : Java.Lang.Object, ISpinnerAdapter
{
    private readonly IList<T> _objects;

    // The item layout changes only how the choices would be drawn.
    public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) => _objects = objects;

    public int Count => _objects.Count;

    public T? GetItem(int position) => _objects[position];

    object? ISpinnerAdapter.GetItem(int position) => GetItem(position);
}

public abstract class AdapterView(Context? context) : ViewGroup(context)
{
    public class ItemSelectedEventArgs : EventArgs
    {
        public ItemSelectedEventArgs(AdapterView? parent, View? view, int position, long id) => Position = position;

        public int Position { get; }
    }
}

public class Spinner(Context? context) : AdapterView(context)
{
    private ISpinnerAdapter? _adapter;

    public event EventHandler<ItemSelectedEventArgs>? ItemSelected;

    public ISpinnerAdapter? Adapter
    {
        get => _adapter;
        set
        {
            _adapter = value;
            SelectedItemPosition = value?.Count > 0 ? 0 : -1;
        }
    }

    public int SelectedItemPosition { get; private set; } = -1;

    // Setting the selection in code tells no one here; Android would tell the listener later, after layout,
    // so screens must not rely on either.
    public void SetSelection(int position) => SelectedItemPosition = position;

    // The user's choice, which the listener hears when it differs from the current one.
    internal void Choose(int position)
    {
        if (position == SelectedItemPosition) return;
        SelectedItemPosition = position;
        ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, null, position, position));
    }
}
