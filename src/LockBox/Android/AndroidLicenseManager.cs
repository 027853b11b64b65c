using System.Security.Cryptography;
using System.Text.Json;
using Android.Content;
using LockBox.Licensing;

namespace LockBox.Android;

public sealed record AndroidLicenseStatus(LicenseEdition Edition, string DeviceId);

/// <summary>
/// A key is BASE64(payload) "." BASE64(signature): the payload is UTF-8 JSON { DeviceId, Edition },
/// signed with RSA-SHA256 PKCS#1 v1.5 by the private half of LicenseKeys.PublicKeyPem.
/// </summary>
public static class AndroidLicenseManager
{
    private const string DeviceIdSetting = "device_id";
    private const string LicenseKeySetting = "license_key";
    private static ISharedPreferences? _preferences;

    public static AndroidLicenseStatus Current { get; private set; } = new(LicenseEdition.Free, "");

    public static void Initialize(Context context)
    {
        // Same settings file as Localizer, from the application context so no Activity is held.
        _preferences = context.ApplicationContext!.GetSharedPreferences("lockbox.settings", FileCreationMode.Private)!;
        var deviceId = _preferences.GetString(DeviceIdSetting, null);
        if (string.IsNullOrEmpty(deviceId))
        {
            deviceId = Guid.NewGuid().ToString("N");
            _preferences.Edit()?.PutString(DeviceIdSetting, deviceId)?.Commit();
        }

        // The kept key is checked again, so a key that no longer verifies falls back to Free.
        var kept = _preferences.GetString(LicenseKeySetting, null);
        Current = new(kept is null ? LicenseEdition.Free : Verify(kept, deviceId) ?? LicenseEdition.Free, deviceId);
    }

    public static AndroidLicenseStatus Activate(string key)
    {
        key = key.Trim();
        var edition = Verify(key, Current.DeviceId)
            ?? throw new InvalidOperationException(Localizer.Translate("LicenseKeyInvalid"));
        _preferences?.Edit()?.PutString(LicenseKeySetting, key)?.Commit();
        return Current = Current with { Edition = edition };
    }

    // The edition of a well-formed key, signed with the embedded key, for this device; else null.
    private static LicenseEdition? Verify(string key, string deviceId)
    {
        try
        {
            var parts = key.Split('.');
            if (parts.Length != 2) return null;
            var payload = Convert.FromBase64String(parts[0]);
            using var rsa = RSA.Create();
            rsa.ImportFromPem(LicenseKeys.PublicKeyPem);
            if (!rsa.VerifyData(payload, Convert.FromBase64String(parts[1]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return null;
            var license = JsonSerializer.Deserialize<LicensePayload>(payload);
            return license?.DeviceId == deviceId && Enum.TryParse<LicenseEdition>(license.Edition, out var edition)
                ? edition
                : null;
        }
        catch (Exception exception) when (exception is FormatException or JsonException or CryptographicException)
        {
            return null;
        }
    }

    private sealed record LicensePayload(string? DeviceId, string? Edition);
}
