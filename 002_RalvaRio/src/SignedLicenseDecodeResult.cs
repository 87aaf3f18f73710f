namespace RalvaRio;

/// <summary>
/// Why a licence key was refused.
/// </summary>
internal enum SignedLicenseDecodeError
{
    None,
    InvalidFormat,
    InvalidSignature,
    InvalidPayload,
}

/// <summary>
/// Outcome of <see cref="SignedLicenseCodec.DecodeAndVerify{TPayload}"/>: the payload of a valid key, else the error.
/// </summary>
internal sealed class SignedLicenseDecodeResult<T>
{
    public bool IsValid { get; init; }
    public T? Payload { get; init; }
    public SignedLicenseDecodeError Error { get; init; }
    public string? Detail { get; init; }
}
