namespace RalvaRio;

/// <summary>
/// Text form of a licence key: an optional prefix followed by the base64 body.
/// </summary>
internal static class LicenseKeyFormat
{
    public static string Format(string base64, string? prefix)
        => string.IsNullOrEmpty(prefix) ? base64 : prefix + base64;

    /// <summary>Returns the base64 body of a key; throws <see cref="FormatException"/> when the prefix is missing.</summary>
    public static string Parse(string licenseKey, string? prefix)
    {
        var key = (licenseKey ?? throw new FormatException("License key is empty.")).Trim();
        if (string.IsNullOrEmpty(prefix))
        {
            return key;
        }

        if (!key.StartsWith(prefix, StringComparison.Ordinal))
        {
            throw new FormatException($"License key must start with '{prefix}'.");
        }

        return key[prefix.Length..];
    }
}
