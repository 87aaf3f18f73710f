/*
 * Round-trips a licence record through the codec. The codec serialises a payload, signs it with a
 * caller-supplied function and writes it as base64 after a prefix, then decodes it and checks it
 * with a matching verifier. Each key in BadKeys must be refused with its own error kind and a
 * non-empty detail. Both keys are P-256 ECDSA pairs created when the test class loads, so no fixed
 * key material is involved.
 */
using System.Security.Cryptography;
using RalvaRio;

namespace Syvanix.Tests;

public class SignedLicenseCodecTests
{
    public record License(string Owner, DateTime Expires);

    private static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly ECDsa OtherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private static readonly License Sample = new("ada", new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc));

    private static string Encode(ECDsa signer, object payload)
        => SignedLicenseCodec.Encode(payload, bytes => signer.SignData(bytes, HashAlgorithmName.SHA256), "SYV-");

    /// <summary>
    /// Verifies only against Key, so anything signed with OtherKey must fail.
    /// </summary>
    private static SignedLicenseDecodeResult<License> Decode(string key)
        => SignedLicenseCodec.DecodeAndVerify<License>(key, (data, sig) => Key.VerifyData(data, sig, HashAlgorithmName.SHA256), "SYV-");

    [Fact]
    public void SignedKeyRoundTrips()
    {
        var result = Decode(Encode(Key, Sample));

        Assert.True(result.IsValid);
        Assert.Equal(Sample, result.Payload);
    }

    public static TheoryData<string, string> BadKeys()
    {
        var good = Convert.FromBase64String(Encode(Key, Sample)["SYV-".Length..]);
        var tampered = (byte[])good.Clone();
        // Flipping one bit in the decoded bytes must surface as a signature failure, not a format
        // error.
        tampered[6] ^= 1;
        return new()
        {
            { "SYV-" + Convert.ToBase64String(tampered), nameof(SignedLicenseDecodeError.InvalidSignature) },
            { Encode(OtherKey, Sample), nameof(SignedLicenseDecodeError.InvalidSignature) },
            { Encode(Key, "not a licence"), nameof(SignedLicenseDecodeError.InvalidPayload) },
            { "SYV-not*base64", nameof(SignedLicenseDecodeError.InvalidFormat) },
            { Encode(Key, Sample)["SYV-".Length..], nameof(SignedLicenseDecodeError.InvalidFormat) },
            { "SYV-AAAA", nameof(SignedLicenseDecodeError.InvalidFormat) },
        };
    }

    [Theory]
    [MemberData(nameof(BadKeys))]
    public void BadKeysAreRefusedWithTheirError(string key, string error)
    {
        var result = Decode(key);

        Assert.False(result.IsValid);
        Assert.Equal(error, result.Error.ToString());
        // Every refusal must also explain itself in Detail.
        Assert.False(string.IsNullOrEmpty(result.Detail));
    }
}
