using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// One distinct part document a <c>scope='all'</c> call edits.
///
/// <para>An assembly reaches the same <c>.SLDPRT</c> through more than one
/// component: two instances of a bracket, a fastener used repeatedly, or the
/// same part under two configuration references. Editing "every part" by
/// iterating components would open the same document once per instance and
/// apply the feature N times. Scopes are therefore keyed by document and
/// aggregate everything that refers to it.</para>
/// </summary>
/// <param name="DocumentKey">The part document's full path, upper-cased for
/// ordinal comparison. The dictionary key; unique across the resolution. A
/// component that cannot report a path falls back to the part document's own
/// upper-cased path, which is empty for a document that was never saved.</param>
/// <param name="TargetDocument">The part document to exercise the engine
/// against. For an instance edit this is the engine's assembly-edit target;
/// for a direct part edit there is no component and it is the host's own
/// document.</param>
/// <param name="Component">The first component the document was reached
/// through; null for a direct part edit.</param>
/// <param name="InstanceNames">Every component instance that refers to this
/// document. A part used twice in one assembly is one scope, not two.</param>
/// <param name="ReferencedConfigurations">Every configuration referenced
/// across those instances, in first-seen order. More than one means no single
/// configuration can be edited programmatically; callers report that and
/// suggest the per-component fan-out.</param>
public sealed record AssemblyEditScope(
    string DocumentKey,
    IModelDoc2 TargetDocument,
    IComponent2? Component,
    IReadOnlyList<string> InstanceNames,
    IReadOnlyList<string> ReferencedConfigurations)
{
    /// <summary>True when 2+ component instances map to the same document —
    /// the case the resolver exists to get right. Such a scope attributes one
    /// feature to N instances but produces it exactly once.</summary>
    public bool SharedAcrossInstances => InstanceNames.Count > 1;

    /// <summary>True when the document is referenced under 2+ distinct
    /// configuration names. Callers then report it rather than guessing a
    /// configuration.</summary>
    public bool SpansConfigurations => ReferencedConfigurations.Count > 1;

    /// <summary>Stable, human-readable label for an envelope result
    /// (e.g. "Part-1 (+1 more)").</summary>
    public string Label => Component is null
        ? "the active part"
        : InstanceNames.Count == 1
            ? InstanceNames[0]
            : $"{InstanceNames[0]} (+{InstanceNames.Count - 1} more)";

    /// <summary>
    /// Distinct component-document paths a landed scope set touched — the files
    /// a group changeset persisted as part of its bracket.
    /// </summary>
    /// <remarks>
    /// Null when no scope carries a component with a saved path, as for the single-part
    /// result, which has no siblings.
    /// </remarks>
    /// <param name="landed">The scopes each document landed with.</param>
    public static IReadOnlyList<string>? ComponentDocumentsOf(IEnumerable<AssemblyEditScope> landed)
    {
        var paths = landed
            .Where(scope => scope.Component is not null)
            .Select(scope => scope.TargetDocument.GetPathName())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return paths.Count == 0 ? null : paths;
    }
}
