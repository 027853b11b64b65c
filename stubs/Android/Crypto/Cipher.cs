// Stands in for the Android platform: javax.crypto's AES/GCM/NoPadding cipher over .NET's AesGcm (the only
// transformation LockBox asks for), and the KeyGenerator that puts new AES-256 keys into the AndroidKeyStore.
using System.Security.Cryptography;
using Android.Security.Keystore;
using Java.Security;
using Javax.Crypto.Spec;

namespace Javax.Crypto;

public enum CipherMode
{
    EncryptMode = 1,
    DecryptMode = 2
}

public class Cipher : Java.Lang.Object
{
    private const int TagBytes = 16;
    private CipherMode _mode;
    private byte[] _key = [];
    private byte[]? _iv;

    public static Cipher? GetInstance(string transformation) => new();

    // Encryption always picks a fresh random IV, as a key with randomized encryption required demands.
    public void Init(CipherMode opmode, IKey? key, GCMParameterSpec? spec = null)
    {
        _mode = opmode;
        _key = ((SecretKey)key!).Material;
        _iv = opmode == CipherMode.EncryptMode ? RandomNumberGenerator.GetBytes(12) : spec!.GetIV();
    }

    public byte[]? GetIV() => _iv;

    // Ciphertext is followed by the 128-bit tag; a wrong tag throws.
    public byte[] DoFinal(byte[] input)
    {
        using var aes = new AesGcm(_key, TagBytes);
        if (_mode == CipherMode.EncryptMode)
        {
            var output = new byte[input.Length + TagBytes];
            aes.Encrypt(_iv!, input, output.AsSpan(0, input.Length), output.AsSpan(input.Length));
            return output;
        }
        var plain = new byte[input.Length - TagBytes];
        aes.Decrypt(_iv!, input.AsSpan(0, plain.Length), input.AsSpan(plain.Length), plain);
        return plain;
    }
}

public class KeyGenerator : Java.Lang.Object
{
    private string? _alias;

    public static KeyGenerator? GetInstance(string algorithm, string provider) => new();

    public void Init(KeyGenParameterSpec spec) => _alias = spec.KeystoreAlias;

    public IKey? GenerateKey() => KeyStore.Store(_alias!, RandomNumberGenerator.GetBytes(32));
}
