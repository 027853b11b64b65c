// Stands in for the Android platform: the AndroidKeyStore's key parameters. Only the alias matters here:
// the stand-in's keys are always AES-256 for GCM with random IVs.
namespace Android.Security.Keystore;

[Flags]
public enum KeyStorePurpose
{
    Encrypt = 1,
    Decrypt = 2
}

public static class KeyProperties
{
    public const string KeyAlgorithmAes = "AES";
    public const string BlockModeGcm = "GCM";
    public const string EncryptionPaddingNone = "NoPadding";
}

public class KeyGenParameterSpec : Java.Lang.Object
{
    public string KeystoreAlias { get; private init; } = "";

    public class Builder : Java.Lang.Object
    {
        private readonly string _alias;

        public Builder(string keystoreAlias, KeyStorePurpose purposes) => _alias = keystoreAlias;

        public Builder SetBlockModes(params string[] blockModes) => this;
        public Builder SetEncryptionPaddings(params string[] paddings) => this;
        public Builder SetRandomizedEncryptionRequired(bool required) => this;
        public KeyGenParameterSpec Build() => new() { KeystoreAlias = _alias };
    }
}
