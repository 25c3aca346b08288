using System.Text;
using CipherTool;

namespace LicensingCore.Crypto;

/// <summary>
/// Product-server ephemeral integrity line for <c>validate</c> responses (not stored in <c>plaintext.json</c>).
/// </summary>
public static class ValidateIntegrityHasher
{
    /// <summary>
    /// Builds the canonical line and returns the lowercase hex SHA-256 hash bound to refresh token,
    /// licensed parameters, expiry, nonce, and issuance time.
    /// </summary>
    public static string Compute(
        string productCode,
        string clientId,
        string refreshToken,
        IReadOnlyDictionary<string, string> parameters,
        DateTimeOffset? datetimeEndUtc,
        string nonce,
        DateTimeOffset issuedAtUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(productCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(clientId);
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken);
        // An empty parameter map is allowed and yields an empty segment; only null throws.
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrWhiteSpace(nonce);

        var paramsCanonical = BuildCanonicalParametersString(parameters);
        // A missing end time still leaves its empty segment between pipes, so the field count
        // stays fixed; "O" output does not depend on culture.
        var endIso = datetimeEndUtc.HasValue ? datetimeEndUtc.Value.UtcDateTime.ToString("O") : string.Empty;
        var issuedIso = issuedAtUtc.UtcDateTime.ToString("O");

        // Every verifier must rebuild this exact field order, including the leading "v1", or every
        // hash changes.
        var line =
            $"v1|{productCode.Trim()}|{clientId.Trim()}|{refreshToken.Trim()}|{paramsCanonical}|" +
            $"{endIso}|{nonce.Trim()}|{issuedIso}";

        return Convert.ToHexString(Hashes.GetSha256(Encoding.UTF8.GetBytes(line))).ToLowerInvariant();
    }

    /// <summary>
    /// This mirrors the parameter canonicalisation in LicenseBindingHasher: ordinal key order,
    /// trimmed pairs, ";" joins.
    /// </summary>
    private static string BuildCanonicalParametersString(IReadOnlyDictionary<string, string> parameters)
    {
        if (parameters.Count == 0)
        {
            return string.Empty;
        }

        var pairs = parameters
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => $"{kv.Key.Trim()}={kv.Value.Trim()}");
        return string.Join(";", pairs);
    }
}
