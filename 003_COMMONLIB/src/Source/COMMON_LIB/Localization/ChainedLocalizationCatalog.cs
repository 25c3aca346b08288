/*
 * Looks a key up in a primary catalog and, when that returns the key unchanged, asks a fallback
 * catalog instead; the fallback's answer is returned as it is, and chained catalogs can be nested.
 */
namespace CommonLib.Localization;

public sealed class ChainedLocalizationCatalog : ILocalizationCatalog
{
    private readonly ILocalizationCatalog _primary;
    private readonly ILocalizationCatalog _fallback;

    public ChainedLocalizationCatalog(ILocalizationCatalog primary, ILocalizationCatalog fallback)
    {
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(fallback);
        _primary = primary;
        _fallback = fallback;
    }

    public string GetString(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        var primaryValue = _primary.GetString(key);
        // An ordinal match with the key counts as a miss, so a translation that is spelled exactly
        // like its key also goes to the fallback.
        if (!string.Equals(primaryValue, key, StringComparison.Ordinal))
        {
            return primaryValue;
        }

        return _fallback.GetString(key);
    }
}
