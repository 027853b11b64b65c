/*
 * Keeps one object of type T on disk as JSON encrypted with AES-GCM under a key held in the
 * Android Keystore, in a file in the app's files directory. Read decrypts and deserializes the
 * file, and returns a new default T when the file is missing, too large, malformed or cannot be
 * decrypted. Write serializes and encrypts the object, writes it to a ".new" sibling file, then
 * moves that file over the target. Both methods hold one per-instance lock and fetch the key
 * through GetOrCreateKey, so whichever runs first creates the key. Plaintext buffers are zeroed
 * after use.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Android.Security.Keystore;
using Java.Security;
using Javax.Crypto;
using Javax.Crypto.Spec;
using CipherMode = Javax.Crypto.CipherMode;

namespace LockBox.Android;

internal sealed class SecureJsonStore<T> where T : class, new()
{
    private const string AndroidKeyStoreName = "AndroidKeyStore";
    private const string CipherTransformation = "AES/GCM/NoPadding";
    /// <summary>
    /// Sets a cap of 32 MiB (33,554,432 bytes) on the serialized envelope: Read treats a larger
    /// file as absent, and Write refuses to produce one.
    /// </summary>
    private const int MaxEncryptedStoreBytes = 32 * 1024 * 1024;
    private readonly string _path;
    private readonly string _keyAlias;
    private readonly object _sync = new();
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, for both the
    /// envelope and the payload.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    public SecureJsonStore(global::Android.Content.Context context, string fileName, string keyAlias)
    {
        // The null-forgiving operator assumes the context supplies a files directory.
        _path = Path.Combine(context.FilesDir!.AbsolutePath, fileName);
        _keyAlias = keyAlias;
    }

    public T Read()
    {
        lock (_sync)
        {
            if (!File.Exists(_path))
            {
                return new T();
            }

            try
            {
                var info = new FileInfo(_path);
                // An empty or oversized file yields a default before any bytes are read, so
                // reading the whole file into memory stays bounded.
                if (info.Length <= 0 || info.Length > MaxEncryptedStoreBytes)
                {
                    return new T();
                }

                var encrypted =
                    JsonSerializer.Deserialize<EncryptedFile>(File.ReadAllBytes(_path), _jsonOptions);
                // Only a version 1 envelope with a 12-byte nonce and non-empty ciphertext goes on
                // to decryption.
                if (encrypted is not { Version: 1, Iv.Length: 12, Ciphertext.Length: > 0 })
                {
                    return new T();
                }

                var cipher = Cipher.GetInstance(CipherTransformation)!;
                // 128 is the GCM tag length in bits, and DoFinal checks the tag, so a tampered
                // file or a key mismatch throws and is caught below.
                cipher.Init(CipherMode.DecryptMode, GetOrCreateKey(), new GCMParameterSpec(128, encrypted.Iv));
                var plain = cipher.DoFinal(encrypted.Ciphertext);
                try
                {
                    return JsonSerializer.Deserialize<T>(plain, _jsonOptions) ?? new T();
                }
                finally
                {
                    // The decrypted bytes are wiped whether deserialization succeeds or throws.
                    CryptographicOperations.ZeroMemory(plain);
                }
            }
            catch
            {
                // Every exception, including a replaced or unusable key, becomes an empty default
                // rather than propagating.
                return new T();
            }
        }
    }

    public void Write(T value)
    {
        lock (_sync)
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(value, _jsonOptions);
            var temp = _path + ".new";
            try
            {
                var cipher = Cipher.GetInstance(CipherTransformation)!;
                // No IV is passed: the key requires randomized encryption, so the provider picks
                // the nonce and GetIV returns it for storage.
                cipher.Init(CipherMode.EncryptMode, GetOrCreateKey());
                var encrypted = JsonSerializer.SerializeToUtf8Bytes(new EncryptedFile
                {
                    Version = 1,
                    Iv = cipher.GetIV() ?? Array.Empty<byte>(),
                    Ciphertext = cipher.DoFinal(plain) ?? Array.Empty<byte>()
                }, _jsonOptions);
                if (encrypted.Length > MaxEncryptedStoreBytes)
                {
                    throw new IOException("Encrypted Android state is too large.");
                }

                // Writing a temp file first leaves the previous store intact if writing fails, and
                // WriteThrough with Flush(true) pushes the bytes to disk before the swap.
                using(var output = new FileStream(
                    temp,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    4096,
                    FileOptions.WriteThrough))
                {
                    output.Write(encrypted);
                    output.Flush(true);
                }
                File.Move(temp, _path, true);
            }
            catch
            {
                // Unlike Read, Write rethrows its failures, after deleting any partial temp file.
                TryDelete(temp);
                throw;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    private IKey GetOrCreateKey()
    {
        var keyStore = KeyStore.GetInstance(AndroidKeyStoreName)!;
        // The keystore must be loaded before it can be queried.
        keyStore.Load(null);
        if (keyStore.ContainsAlias(_keyAlias))
        {
            return keyStore.GetKey(_keyAlias, null)!;
        }

        var generator = KeyGenerator.GetInstance(
            KeyProperties.KeyAlgorithmAes,
            AndroidKeyStoreName)!;
        // GCM with no padding matches CipherTransformation, and the key may only encrypt and
        // decrypt.
        var spec = new KeyGenParameterSpec.Builder(
                _keyAlias,
                KeyStorePurpose.Encrypt | KeyStorePurpose.Decrypt)
            .SetBlockModes(KeyProperties.BlockModeGcm)
            .SetEncryptionPaddings(KeyProperties.EncryptionPaddingNone)
            .SetRandomizedEncryptionRequired(true)
            .Build();
        generator.Init(spec);
        return generator.GenerateKey()!;
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Holds the on-disk envelope: format version, GCM nonce, and ciphertext with its tag;
    /// System.Text.Json writes the byte arrays as base64 strings.
    /// </summary>
    private sealed class EncryptedFile
    {
        public int Version { get; set; }
        public byte[] Iv { get; set; } = Array.Empty<byte>();
        public byte[] Ciphertext { get; set; } = Array.Empty<byte>();
    }
}
