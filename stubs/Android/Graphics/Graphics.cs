// Stands in for the Android platform: colours, typefaces and insets, which only drawing would use.
namespace Android.Graphics;

public readonly record struct Color(byte A, byte R, byte G, byte B)
{
    public static Color White => Rgb(255, 255, 255);

    public static Color Rgb(int red, int green, int blue) => new(255, (byte)red, (byte)green, (byte)blue);
}

public enum TypefaceStyle
{
    Bold = 1
}

public class Typeface : Java.Lang.Object
{
}

public record Insets(int Left, int Top, int Right, int Bottom);
