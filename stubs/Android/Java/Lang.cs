// Stands in for the Android platform: java.lang's base object and the exceptions the app catches.
namespace Java.Lang;

public class Object
{
}

public class SecurityException(string message) : System.Exception(message);
