/*
 * Turns a serializable payload into a signed text license key and back again. Encode serializes
 * the payload to compact camelCase JSON and has the caller's signer sign those bytes. It then
 * writes a four-byte payload length, the payload and the signature, Base64-encodes them and
 * formats the result with LicenseKeyFormat. DecodeAndVerify reads the same layout in reverse and
 * checks the signature before deserializing. It reports failures as a result with an error kind
 * rather than throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalvaRio;

internal static class SignedLicenseCodec
{
    /// <summary>
    /// Both directions share these options. Changing the naming policy changes the JSON property
    /// names, so keys encoded under one policy would not deserialize the same way under another.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    public static string Encode<TPayload>(
        TPayload payload,
        Func<byte[], byte[]> signPayload,
        string? prefix = null)
    {
        var payloadBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload, SerializerOptions));
        var signature = signPayload(payloadBytes);
        using var ms = new MemoryStream();
        // The length prefix tells the decoder where the payload ends. The signature takes all
        // remaining bytes, so its size is never stored.
        ms.Write(BitConverter.GetBytes(payloadBytes.Length));
        ms.Write(payloadBytes);
        ms.Write(signature);
        return LicenseKeyFormat.Format(Convert.ToBase64String(ms.ToArray()), prefix);
    }

    public static SignedLicenseDecodeResult<TPayload> DecodeAndVerify<TPayload>(
        string licenseKey,
        Func<byte[], byte[], bool> verifySignature,
        string? prefix = null)
    {
        try
        {
            var trimmedLicenseKey = LicenseKeyFormat.Parse(licenseKey, prefix);
            var licenseData = Convert.FromBase64String(trimmedLicenseKey);
            if (licenseData.Length < 4)
            {
                return Invalid<TPayload>(SignedLicenseDecodeError.InvalidFormat, "License key is too short.");
            }

            var payloadLength = BitConverter.ToInt32(licenseData, 0);
            // Everything after the payload is the signature. With 100 decoded bytes and a stored
            // length of 60, the signature is 36 bytes. A stored length of 96 or more leaves no
            // signature bytes and is rejected.
            var signatureLength = licenseData.Length - 4 - payloadLength;
            if (payloadLength <= 0 || signatureLength <= 0)
            {
                return Invalid<TPayload>(SignedLicenseDecodeError.InvalidFormat, "Invalid license key structure.");
            }

            var payloadBytes = new byte[payloadLength];
            Array.Copy(licenseData, 4, payloadBytes, 0, payloadLength);
            var signature = new byte[signatureLength];
            Array.Copy(licenseData, 4 + payloadLength, signature, 0, signatureLength);

            bool verified;
            try
            {
                // The signature is checked over the raw payload bytes, before any JSON is parsed.
                verified = verifySignature(payloadBytes, signature);
            }
            catch (CryptographicException ex)
            {
                return Invalid<TPayload>(SignedLicenseDecodeError.InvalidSignature, ex.Message);
            }

            if (!verified)
            {
                return Invalid<TPayload>(SignedLicenseDecodeError.InvalidSignature, "Signature verification failed.");
            }

            var payload = JsonSerializer.Deserialize<TPayload>(payloadBytes, SerializerOptions);
            if (payload is null)
            {
                return Invalid<TPayload>(SignedLicenseDecodeError.InvalidPayload, "Could not deserialize license payload.");
            }

            return new SignedLicenseDecodeResult<TPayload>
            {
                IsValid = true,
                Payload = payload,
            };
        }
        catch (FormatException ex)
        {
            // Raised when the key text is not valid Base64.
            return Invalid<TPayload>(SignedLicenseDecodeError.InvalidFormat, ex.Message);
        }
        catch (JsonException ex)
        {
            return Invalid<TPayload>(SignedLicenseDecodeError.InvalidPayload, ex.Message);
        }
    }

    private static SignedLicenseDecodeResult<TPayload> Invalid<TPayload>(SignedLicenseDecodeError error, string detail)
        => new()
        {
            IsValid = false,
            Error = error,
            Detail = detail,
        };
}
