using System.Xml;
using System.Xml.Linq;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.MaterialSet;

/// <summary>One material entry of a machine's material database.</summary>
public sealed record MaterialEntry(string Name, string Classification, string Database);

/// <summary>
/// The material databases this SolidWorks install is configured with (the .sldmat files) and the
/// entries they carry. An entry applies as a part material only when it has an elastic modulus;
/// entries that carry only a density (sustainability libraries) are known but not applicable.
/// A database that cannot be read adds nothing.
/// </summary>
public static class MaterialLibrary
{
    /// <summary>The configured database files that exist on this machine.</summary>
    public static IReadOnlyList<string> Databases(ISldWorks? app)
    {
        if (app is null) return Array.Empty<string>();
        object? raw;
        try { raw = app.GetMaterialDatabases(); }
        catch (Exception) { return Array.Empty<string>(); }
        return raw is System.Collections.IEnumerable paths
            ? paths.OfType<string>().Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : Array.Empty<string>();
    }

    /// <summary>Every entry that applies as a part material, in database order.</summary>
    public static IReadOnlyList<MaterialEntry> Applicable(ISldWorks? app) =>
        Read(app).Where(e => e.Applies).Select(e => e.Entry).ToList();

    /// <summary>The names of the applicable entries.</summary>
    public static IReadOnlyList<string> Names(ISldWorks? app) =>
        Applicable(app).Select(e => e.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The database that holds an applicable entry of this name, or null.</summary>
    public static string? DatabaseFor(ISldWorks? app, string name) =>
        Applicable(app).FirstOrDefault(e => SameName(e.Name, name))?.Database;

    /// <summary>An entry of this name that exists but does not apply (no elastic modulus), or null.</summary>
    public static MaterialEntry? KnownButNotApplicable(ISldWorks? app, string name)
    {
        var entries = Read(app).Where(e => SameName(e.Entry.Name, name)).ToList();
        return entries.Count > 0 && entries.All(e => !e.Applies) ? entries[0].Entry : null;
    }

    /// <summary>The applicable entries of this install as a catalogue; empty when none could be read.</summary>
    public static string Describe(ISldWorks? app) => Describe(Applicable(app));

    /// <summary>
    /// The entries as a catalogue: a heading, then one line per category (ordinal order) naming its
    /// entries; empty for no entries.
    /// </summary>
    public static string Describe(IReadOnlyList<MaterialEntry> entries)
    {
        if (entries is null || entries.Count == 0) return string.Empty;
        var lines = entries
            .GroupBy(e => e.Classification, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => "- " + (g.Key.Length == 0 ? "(no category)" : g.Key) + ": "
                + string.Join(", ", g.Select(e => e.Name).Distinct(StringComparer.OrdinalIgnoreCase)));
        return "MATERIAL LIBRARY (the exact names set_material accepts on this install):\n" + string.Join("\n", lines);
    }

    private static bool SameName(string a, string b) =>
        string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

    private static IEnumerable<(MaterialEntry Entry, bool Applies)> Read(ISldWorks? app)
    {
        foreach (var database in Databases(app))
        {
            XDocument document;
            try { document = XDocument.Load(database); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException) { continue; }

            foreach (var classification in document.Descendants().Where(e => e.Name.LocalName == "classification"))
            {
                var category = (string?)classification.Attribute("name") ?? "";
                foreach (var material in classification.Elements().Where(e => e.Name.LocalName == "material"))
                {
                    var name = (string?)material.Attribute("name");
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    bool hasModulus = material.Descendants().Any(p => p.Name.LocalName == "EX"
                        && !string.IsNullOrWhiteSpace((string?)p.Attribute("value")));
                    yield return (new MaterialEntry(name!, category, database), hasModulus);
                }
            }
        }
    }
}
