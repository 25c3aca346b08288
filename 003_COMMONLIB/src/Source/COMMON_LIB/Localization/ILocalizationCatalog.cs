/*
 * Looks up a display string by key; the shown catalogs answer a miss by returning the key itself.
 */
namespace CommonLib.Localization;

public interface ILocalizationCatalog
{
    string GetString(string key);
}
