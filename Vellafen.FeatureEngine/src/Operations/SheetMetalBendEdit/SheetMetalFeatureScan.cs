using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SheetMetalBendEdit;

/// <summary>
/// A feature on a SolidWorks model document, identified by the name the modeller uses to
/// refer to it rather than by its COM identity.
/// </summary>
/// <param name="Name">The feature's IFeature.Name, the stable handle across invocations.</param>
/// <param name="Feature">The live IFeature. Valid for THIS invocation only.</param>
/// <param name="TypeName">IFeature.GetTypeName2(), e.g. "SheetMetal", "ProfileFeature".</param>
public readonly record struct SheetMetalFeature(string Name, IFeature Feature, string TypeName);

/// <summary>
/// The ONE place that walks a document's feature tree for sheet-metal features, so every
/// caller agrees on what counts as a bend-bearing feature.
/// </summary>
public static class SheetMetalFeatureScan
{
    // A part is a few dozen features; this terminates a walk that loops.
    private const int MaxFeaturesWalked = 5000;

    /// <summary>
    /// Every sheet-metal base feature and bend-bearing feature in
    /// <paramref name="doc"/>, in tree order. Empty when there are none.
    /// </summary>
    public static List<SheetMetalFeature> Collect(IModelDoc2 doc) =>
        Walk(doc).ToList();

    /// <summary>
    /// True when the document carries its base sheet-metal feature.
    /// </summary>
    public static bool HasBaseFeature(IModelDoc2? doc) =>
        doc is not null &&
        Walk(doc).Any(f => SheetMetalBendClassifier.IsBaseSheetMetal(f.TypeName));

    /// <summary>
    /// True when the document carries a feature of this type (case-insensitive). Unlike
    /// <see cref="Walk"/> this is UNFILTERED: a FlatPattern is neither a base feature nor a bend.
    /// </summary>
    public static bool HasFeatureOfType(IModelDoc2? doc, string typeName) =>
        doc is not null && WalkAll(doc).Any(f =>
            string.Equals(f.TypeName, typeName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The single traversal. The whole tree, every feature, in tree order, up to the
    /// traversal cap — no classification. Every reader delegates here and FILTERS, so the
    /// walk itself exists exactly once.
    /// </summary>
    private static IEnumerable<SheetMetalFeature> WalkAll(IModelDoc2 doc)
    {
        // The counter caps the walk at MaxFeaturesWalked even if GetNextFeature keeps returning
        // features, for example by cycling.
        int walked = 0;
        // A COM exception from FirstFeature or GetNextFeature ends the walk quietly instead of
        // failing the scan.
        for (IFeature? f = Read(() => doc.FirstFeature() as IFeature); f is not null && walked < MaxFeaturesWalked;
             f = Read(() => f.GetNextFeature() as IFeature))
        {
            // Copying the loop variable gives each lambda its own feature rather than the one f
            // later points to.
            var current = f;
            // An unreadable name or type becomes "", so such a feature never matches a type test
            // but is still counted.
            yield return new SheetMetalFeature(
                Read(() => current.Name) ?? "",
                current,
                Read(() => current.GetTypeName2()) ?? "");
            // The count rises only after the yield, so a consumer that stops early, as Any does,
            // walks no further.
            walked++;
        }
    }

    /// <summary>
    /// WalkAll filtered to base sheet-metal and bend-bearing features.
    /// </summary>
    private static IEnumerable<SheetMetalFeature> Walk(IModelDoc2 doc) =>
        WalkAll(doc)
            .Where(f => SheetMetalBendClassifier.IsBaseSheetMetal(f.TypeName) ||
                        SheetMetalBendClassifier.IsBendBearing(f.TypeName));

    /// <summary>
    /// Every exception is swallowed and turned into null; callers treat null as "stop" or "empty".
    /// </summary>
    private static T? Read<T>(Func<T?> read) where T : class
    {
        try { return read(); }
        catch { return null; }
    }
}
