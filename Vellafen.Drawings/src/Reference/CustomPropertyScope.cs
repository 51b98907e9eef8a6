using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// The result of reading one scope of custom properties: each property's raw expression and
/// what it evaluates to, keyed by name, and the properties whose read failed.
/// </summary>
public sealed record CustomPropertyScopeRead(
    SortedDictionary<string, DdmCustomProperty> Properties,
    IReadOnlyList<string> Unread);

/// <summary>
/// Reads one scope of a drawing's custom properties into the DDM's own
/// <see cref="DdmCustomProperty"/> records.
/// </summary>
public static class CustomPropertyScope
{
    /// <summary>File-level scope: properties attached to the drawing itself.</summary>
    public const string FileLevel = "";
    /// <summary>
    /// Passed as Get6's cached flag, so false asks for a fresh read of each property.
    /// </summary>
    private const bool Evaluated = false;

    /// <summary>
    /// Reads a scope. Every name the property manager lists is read with Get6, uncached; a
    /// property whose read throws is recorded in <see cref="CustomPropertyScopeRead.Unread"/>
    /// instead. Returns null when the document has no property manager for the scope.
    /// </summary>
    public static CustomPropertyScopeRead? Read(SolidWorks.Interop.sldworks.IModelDoc2 doc, string scope)
    {
        ArgumentNullException.ThrowIfNull(doc, nameof(doc));
        // The empty scope reads file-level properties; a missing Extension or manager gives null
        // rather than an empty result.
        var manager = doc.Extension?.get_CustomPropertyManager(scope);
        if (manager is null)
        {
            return null;
        }

        var properties = new SortedDictionary<string, DdmCustomProperty>(StringComparer.Ordinal);
        var failures = new List<string>();
        // A names result that is not a string array is treated as no properties.
        foreach (var name in manager.GetNames() as string[] ?? Array.Empty<string>())
        {
            if (!string.IsNullOrWhiteSpace(name))
            {
                try
                {
                    manager.Get6(name, Evaluated, out var value, out var resolved, out _, out var wasResolved);
                    // A repeated name overwrites the earlier entry; ordinal keys keep names that
                    // differ only in case apart.
                    properties[name] = new DdmCustomProperty
                    {
                        Value = value,
                        Resolved = resolved,
                        Linked = wasResolved,
                    };
                }
                catch (Exception ex)
                {
                    // One failing property is recorded with its exception type and message, and
                    // the remaining names are still read.
                    failures.Add($"{name}: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        return new CustomPropertyScopeRead(properties, failures);
    }
}
