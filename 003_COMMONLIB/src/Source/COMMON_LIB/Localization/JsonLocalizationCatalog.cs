/*
 * Loads one module's strings for one culture from the file Langs/<module>/<culture>.json and
 * answers lookups from an in-memory map. The constructor reads the file once and flattens nested
 * JSON objects into dotted keys. A missing file leaves the map empty, so every lookup then returns
 * its own key. Keys match without regard to case.
 */
using System.Reflection;
using System.Text.Json;

namespace CommonLib.Localization;

public sealed class JsonLocalizationCatalog : ILocalizationCatalog
{
    private readonly Dictionary<string, string> _strings;

    public JsonLocalizationCatalog(string moduleName, string cultureCode = "ru", string? baseDirectory = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleName);
        ArgumentException.ThrowIfNullOrWhiteSpace(cultureCode);

        var path = Path.Combine(
            baseDirectory ?? AppContext.BaseDirectory,
            "Langs",
            moduleName,
            $"{cultureCode}.json");

        // The ordinal ignore-case comparer makes "Menu.Open" and "menu.open" the same entry. When
        // two keys collide, the one read later overwrites the earlier one.
        _strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!File.Exists(path))
        {
            return;
        }

        // Malformed JSON makes Parse throw, and the exception comes out of the constructor.
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        Flatten(string.Empty, document.RootElement, _strings);
    }

    /// <summary>
    /// Uses the assembly's simple name as the module folder name.
    /// </summary>
    public JsonLocalizationCatalog(Assembly moduleAssembly, string cultureCode = "ru", string? baseDirectory = null)
        : this(moduleAssembly.GetName().Name
               ?? throw new ArgumentException("The assembly has no name.", nameof(moduleAssembly)),
            cultureCode,
            baseDirectory)
    {
    }

    public string GetString(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        return _strings.TryGetValue(key, out var value) ? value : key;
    }

    private static void Flatten(string prefix, JsonElement element, Dictionary<string, string> map)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    // Child keys are joined with a dot, so {"menu":{"open":"Open"}} yields key
                    // "menu.open" with value "Open".
                    var name = string.IsNullOrEmpty(prefix) ? property.Name : $"{prefix}.{property.Name}";
                    Flatten(name, property.Value, map);
                }

                break;
            case JsonValueKind.String:
                map[prefix] = element.GetString() ?? string.Empty;
                break;
            // Numbers, booleans, arrays and null are stored as their raw JSON text; for example, 5
            // becomes "5" and null becomes "null".
            default:
                map[prefix] = element.GetRawText();
                break;
        }
    }
}
