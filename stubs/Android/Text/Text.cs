// Stands in for the Android platform: input types, the length filter and the text-changed arguments of text fields.
namespace Android.Text;

[Flags]
public enum InputTypes
{
    ClassText = 0x1,
    TextVariationPassword = 0x80
}

public interface IInputFilter
{
}

public class InputFilterLengthFilter(int max) : Java.Lang.Object, IInputFilter
{
    public int Max { get; } = max;
}

public class TextChangedEventArgs : EventArgs
{
    public TextChangedEventArgs(IEnumerable<char>? text, int start, int before, int after) { }
}
