/*
 * Checks licence activation on the test device: a key that is malformed, or signed with a key pair
 * the app does not hold, is refused and leaves the edition at Free. The device id also persists
 * across a new Initialize.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LockBox.Android;
using LockBox.Licensing;

namespace LockBox.Tests;

public sealed class LicenseTests
{
    // The fixture's AppServices.Initialize also starts the licence, on the test process's device.
    public LicenseTests() => DeviceFixture.Start();

    [Theory]
    [InlineData("malformed")]
    [InlineData("own private key")]
    public void RefusedKeyThrowsAndStaysFree(string kind)
    {
        // The payload names this device and the Pro edition, so only the signature can make the
        // key fail.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { AndroidLicenseManager.Current.DeviceId, Edition = "Pro" });
        using var rsa = RSA.Create(3072);
        var signature = rsa.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The key layout is the Base64 payload, a dot, then the Base64 signature.
        var key = kind == "malformed"
            ? "not a key"
            : Convert.ToBase64String(payload) + "." + Convert.ToBase64String(signature);

        Assert.Throws<InvalidOperationException>(() => AndroidLicenseManager.Activate(key));
        Assert.Equal(LicenseEdition.Free, AndroidLicenseManager.Current.Edition);
    }

    [Fact]
    public void DeviceIdSurvivesANewStart()
    {
        var deviceId = AndroidLicenseManager.Current.DeviceId;
        // Initializing again acts as a new start, so the id must be read back rather than
        // generated anew.
        AndroidLicenseManager.Initialize(global::Android.App.Application.Context);

        Assert.NotEmpty(deviceId);
        Assert.Equal(deviceId, AndroidLicenseManager.Current.DeviceId);
    }
}
