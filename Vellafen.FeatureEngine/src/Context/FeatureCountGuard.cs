using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Snapshots the feature tree before a feature-create call, so that afterwards the caller can
/// tell whether a feature was added, and which one.
/// </summary>
public sealed class FeatureCountGuard
{
    private readonly IModelDoc2 _doc;
    private readonly int _beforeCount;
    private readonly HashSet<string> _beforeNames;

    public FeatureCountGuard(IModelDoc2 doc)
    {
        // Count and names are captured here, so the guard must be built before the feature-create
        // call it watches.
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        _beforeCount = doc.GetFeatureCount();
        _beforeNames = CollectFeatureNames(doc);
    }

    /// <summary>True when GetFeatureCount grew vs the pre-call snapshot.</summary>
    public bool FeatureWasAdded => _doc.GetFeatureCount() > _beforeCount;

    /// <summary>GetFeatureCount delta (negative if a feature was removed).</summary>
    public int Delta => _doc.GetFeatureCount() - _beforeCount;

    /// <summary>
    /// True when a feature added since the snapshot has one of <paramref name="expectedTypeNames"/>
    /// as its type. With no type names given, this is the count-only test
    /// <see cref="FeatureWasAdded"/>.
    /// </summary>
    public bool FeatureOfTypeWasAdded(params string[] expectedTypeNames)
    {
        // The type filter distinguishes the expected feature from any other new feature; with no
        // type hint, fall back to the count-only test.
        if (expectedTypeNames is { Length: > 0 })
            return ResolveConfirmedFeatureName(EnumerateFeatures(), _beforeNames, expectedTypeNames) is not null;

        return FeatureWasAdded;
    }

    /// <summary>
    /// Name of the first feature in the tree that was not present at construction, or null if none.
    /// </summary>
    public string FindNewFeatureName()
    {
        for (var feat = _doc.FirstFeature() as IFeature; feat != null; feat = feat.GetNextFeature() as IFeature)
        {
            var name = feat.Name;
            // Names were snapshotted case-insensitively, so a new feature differing only in case
            // from an old one is not reported as new.
            if (_beforeNames.Contains(name)) continue;
            return name;
        }

        return null;
    }

    /// <summary>
    /// <c>reportedFeatureName</c> for a build's JSON output.
    ///
    /// <para>Returns the (realName, reportedName) pair. <c>realName</c> is the name of the new
    /// feature — filtered by <paramref name="expectedTypeNames"/> when any are given — or the empty
    /// string. <c>reportedName</c> is the same name, else <paramref name="fallbackDescription"/>.</para>
    /// </summary>
    public (string realName, string reportedName) ResolveReportedName(string fallbackDescription,
        params string[] expectedTypeNames)
    {
        // With type names, only a new feature of a matching type is reported; without, any new
        // feature counts.
        string? name = expectedTypeNames is { Length: > 0 }
            ? FindNewFeatureName(expectedTypeNames)
            : FindNewFeatureName();
        // realName stays empty when nothing new was found, so callers can tell a found name from
        // the fallback text.
        return (name ?? string.Empty, name ?? fallbackDescription);
    }

    /// <summary>
    /// Name of the first feature added since construction whose type is one of
    /// <paramref name="expectedTypeNames"/>, or null when there is none.
    /// </summary>
    public string? FindNewFeatureName(params string[] expectedTypeNames)
        => ResolveConfirmedFeatureName(EnumerateFeatures(), _beforeNames, expectedTypeNames);

    /// <summary>
    /// The count guard's whole detection decision, with the COM enumeration suspended: given the
    /// feature tree as a walk reports it, and the feature names present before the build call,
    /// which newly-added feature is the build call's own output?
    /// </summary>
    /// <returns>
    /// The name of the first new feature whose TYPE is one of <paramref name="expectedTypeNames"/>
    /// (or the first new feature at all when no type names are given), or <c>null</c> when there is
    /// none. An empty or unreadable type never matches.
    /// </returns>
    internal static string? ResolveConfirmedFeatureName(
        IEnumerable<(string Name, string TypeName)> featuresInTreeOrder,
        ICollection<string> beforeNames,
        IReadOnlyList<string> expectedTypeNames)
    {
        // A null or empty type list turns the filter off, so the first new feature of any type is
        // returned.
        bool filterByType = expectedTypeNames is { Count: > 0 };

        foreach (var (name, typeName) in featuresInTreeOrder)
        {
            // Features present before the call are skipped; the first new match in tree order
            // wins.
            if (beforeNames.Contains(name)) continue;

            if (filterByType && !MatchesType(typeName, expectedTypeNames))
                continue;

            return name;
        }

        return null;
    }

    private static bool MatchesType(string typeName, IReadOnlyList<string> expectedTypeNames)
    {
        if (string.IsNullOrEmpty(typeName)) return false;

        foreach (var expected in expectedTypeNames)
        {
            // Type names are matched case-insensitively, the same as the name snapshot.
            if (string.Equals(typeName, expected, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>Feature tree enumerator for <see cref="FindNewFeatureName(string[])"/>.</summary>
    private IEnumerable<(string Name, string TypeName)> EnumerateFeatures()
    {
        var feat = _doc.FirstFeature() as IFeature;
        while (feat != null)
        {
            string typeName = null;
            // A type that throws or is not a string stays null, which MatchesType never accepts.
            try { typeName = feat.GetTypeName2() as string; } catch { /* leave null — cannot match */ }
            // Lazy iterator: the tree is walked only while the caller consumes it, so stopping at
            // the first match reads no further features.
            yield return (feat.Name, typeName);
            feat = feat.GetNextFeature() as IFeature;
        }
    }

    private static HashSet<string> CollectFeatureNames(IModelDoc2 doc)
    {
        // Case-insensitive set, matching how new names are recognised later.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var feat = doc.FirstFeature() as IFeature; feat != null; feat = feat.GetNextFeature() as IFeature)
            names.Add(feat.Name);
        return names;
    }
}
