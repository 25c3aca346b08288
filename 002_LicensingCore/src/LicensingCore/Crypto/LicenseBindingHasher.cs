/*
 * Builds a lowercase hex digest that binds a license to a HASP id, product code, hex value, client
 * identifier, parameters and an optional instance limit. Compute validates and trims each field,
 * lowercases the hex field and joins them with pipes. The parameters are first turned into one
 * canonical string, so dictionary enumeration order cannot change the hash.
 */
using System.Globalization;
using System.Text;
using CipherTool;

namespace LicensingCore.Crypto;

/// <summary>
/// SHA-256 over <c>HaspId|ProductCode|Dec16Hex|ClientIden|CanonicalParams[|max_instances=N]</c>, stored lowercase hex in <c>hash</c>.
/// </summary>
public static class LicenseBindingHasher
{
    public static string Compute(
        string haspId,
        string productCode,
        string dec16HexLower,
        string clientIden,
        IReadOnlyDictionary<string, string> parameters,
        int? maxInstances = null)
    {
        if (string.IsNullOrWhiteSpace(haspId))
        {
            throw new ArgumentException("haspId is required", nameof(haspId));
        }

        if (string.IsNullOrWhiteSpace(productCode))
        {
            throw new ArgumentException("productCode is required", nameof(productCode));
        }

        if (string.IsNullOrWhiteSpace(dec16HexLower))
        {
            throw new ArgumentException("dec16HexLower is required", nameof(dec16HexLower));
        }

        if (string.IsNullOrWhiteSpace(clientIden))
        {
            throw new ArgumentException("clientIden is required", nameof(clientIden));
        }

        if (parameters is null)
        {
            throw new ArgumentNullException(nameof(parameters));
        }

        // Null means no limit; zero or negative limits are rejected.
        if (maxInstances.HasValue && maxInstances.Value < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxInstances), "maxInstances must be >= 1 when set.");
        }

        var paramsCanonical = BuildCanonicalParametersString(parameters);
        // Example: empty parameters give "H|P|ab|C|" with a trailing pipe. Trimming makes " H "
        // and "H" hash alike.
        var bindingLine =
            $"{haspId.Trim()}" +
            $"|{productCode.Trim()}" +
            $"|{dec16HexLower.Trim().ToLowerInvariant()}" +
            $"|{clientIden.Trim()}" +
            $"|{paramsCanonical}";

        // The segment is appended only when a limit is set, so unlimited lines keep five fields.
        if (maxInstances.HasValue)
        {
            bindingLine += "|max_instances=" + maxInstances.Value.ToString(CultureInfo.InvariantCulture);
        }

        var bytes = Encoding.UTF8.GetBytes(bindingLine);
        var digest = Hashes.GetSha256(bytes);
        // Convert.ToHexString emits uppercase, so the result is lowercased to match the stored
        // form.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    private static string BuildCanonicalParametersString(IReadOnlyDictionary<string, string> parameters)
    {
        if (parameters.Count == 0)
        {
            return string.Empty;
        }

        // Keys are sorted before trimming but emitted trimmed. Example: {b:"2", a:" 1"} gives
        // "a=1;b=2".
        var pairs = parameters
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => $"{kv.Key.Trim()}={kv.Value.Trim()}");
        return string.Join(";", pairs);
    }
}
