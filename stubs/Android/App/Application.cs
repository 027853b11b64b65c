// Stands in for the Android platform: the application whose Context every component shares.
using Android.Content;

namespace Android.App;

public class Application : Context
{
    private static readonly Application Instance = new();

    public static Context Context => Instance;
}
