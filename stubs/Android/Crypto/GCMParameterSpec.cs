// Stands in for the Android platform: the IV (and tag length) for a GCM cipher.
namespace Javax.Crypto.Spec;

public class GCMParameterSpec(int tLen, byte[] src) : Java.Lang.Object
{
    public int TLen { get; } = tLen;

    public byte[] GetIV() => src;
}
