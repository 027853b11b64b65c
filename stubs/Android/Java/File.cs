// Stands in for the Android platform: java.io.File, a path on this machine.
namespace Java.IO;

public class File
{
    public File(string path) => AbsolutePath = Path.GetFullPath(path);

    public string AbsolutePath { get; }
}
