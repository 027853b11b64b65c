// Stands in for the Android platform: the IV for a GCM cipher.
namespace Javax.Crypto.Spec;

public class GCMParameterSpec(int tLen, byte[] src) : Java.Lang.Object
{
    public byte[] GetIV() => src;
}
