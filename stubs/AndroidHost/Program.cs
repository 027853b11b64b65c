// The host program playing the device: AndroidHost DATA_DIR STORAGE_DIR, then one command a line on standard input.
using AndroidHost;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: AndroidHost DATA_DIR STORAGE_DIR");
    return 2;
}
var session = new HostSession(args[0], args[1]);
Console.Write(session.Execute("screen"));
while (!session.Quit && Console.ReadLine() is { } line)
{
    // Piped commands are echoed so the transcript reads as a session.
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    Console.Write(session.Execute(line));
}
return 0;
