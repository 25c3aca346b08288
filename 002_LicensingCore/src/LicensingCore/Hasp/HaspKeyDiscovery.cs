using System.Xml.Linq;

namespace LicensingCore.Hasp;

/// <summary>Parses hasp-key CLI <c>--xml --dump</c> output (ACL rowset or Operations shape).</summary>
public static class HaspKeyDiscovery
{
    /// <summary>Extracts distinct <c>&lt;hasp id="..."&gt;</c> values; empty if XML is invalid or no hasps exist.</summary>
    public static IReadOnlyList<string> ParseHaspKeyIds(string xml)
    {
        if (string.IsNullOrWhiteSpace(xml))
        {
            return Array.Empty<string>();
        }

        try
        {
            var doc = XDocument.Parse(xml);
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var el in doc.Descendants())
            {
                // Element names are matched case-insensitively, and both "id" and "ID" attributes
                // are read, to accept either dump shape.
                if (!string.Equals(el.Name.LocalName, "hasp", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var id = el.Attribute("id")?.Value ?? el.Attribute("ID")?.Value;
                if (!string.IsNullOrWhiteSpace(id))
                {
                    ids.Add(id.Trim());
                }
            }

            // The set drops duplicate ids after trimming, and the ordinal sort gives the same
            // order whatever the document order.
            return ids.OrderBy(s => s, StringComparer.Ordinal).ToList();
        }
        catch
        {
            // Any failure returns empty, so malformed XML looks the same as a dump with no keys.
            return Array.Empty<string>();
        }
    }
}
