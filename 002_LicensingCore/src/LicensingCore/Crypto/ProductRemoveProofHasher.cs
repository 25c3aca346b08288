using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace LicensingCore.Crypto;

/// <summary>
/// Client-built hex SHA-256 over a single pipe-delimited line. POST <c>hashed_signature</c> must equal this for the same
/// <c>productCode</c>, <c>clientUtc</c>, decrypted <c>client_code</c>, and backing <c>access_token</c> (OAuth2 bearer / JWT).
/// </summary>
public static class ProductRemoveProofHasher
{
    /// <summary>Builds canonical line: <c>productCode|clientUtcIso|clientCode|accessToken</c> (client clock as hashed; values trimmed).</summary>
    public static string Compute(string productCode, DateTimeOffset clientUtc, string clientCode, string accessToken)
    {
        if (string.IsNullOrWhiteSpace(productCode))
        {
            throw new ArgumentException("productCode is required.", nameof(productCode));
        }

        if (string.IsNullOrWhiteSpace(clientCode))
        {
            throw new ArgumentException("clientCode is required.", nameof(clientCode));
        }

        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new ArgumentException("accessToken is required.", nameof(accessToken));
        }

        // Round-trip "O" on a UTC DateTime gives seven fractional-second digits and a trailing Z;
        // the client must format its timestamp the same way or the hashes differ.
        var iso = clientUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
        var line = $"{productCode.Trim()}|{iso}|{clientCode.Trim()}|{accessToken.Trim()}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(line))).ToLowerInvariant();
    }

    /// <summary>True when the client time is no further from the server time than <paramref name="window"/>.</summary>
    public static bool IsClientUtcWithinWindow(DateTimeOffset clientUtc, DateTimeOffset serverUtc, TimeSpan window)
    {
        // Duration makes the check symmetric, so a client clock ahead or behind counts the same,
        // and a difference exactly equal to the window passes.
        var delta = (serverUtc - clientUtc).Duration();
        return delta <= window;
    }
}
