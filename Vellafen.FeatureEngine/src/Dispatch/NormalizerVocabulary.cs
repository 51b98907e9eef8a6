using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Dispatch;

/// <summary>
/// Every name a tool's normalisers accept — derived from the normaliser types, never restated.
///
/// Why this exists: a tool can accept a concept under a name that is absent from its *own*
/// type. `create_sweep`'s profile mode reads `profileSketchName` while the other modes read
/// `sketchName`, so a merge keyed on `sketchName` alone would let an input meant for the other
/// mode be ignored silently.
///
/// Counting alias groups rather than category vocabularies is what keeps the detector honest.
/// `sketchName`/`profileSketchName` form ONE group, so the spellings it excuses trade among
/// themselves. A group of one is a concept read under exactly one name.
/// </summary>
public static class NormalizerVocabulary
{
    /// <summary>What every normaliser in the namespace is named with. A convention rather than
    /// a typed link, so it lives in exactly one place instead of being respelled where it is read.</summary>
    private const string NormalizerSuffix = "InputNormalizer";

    /// <summary>
    /// Keyed by tool type; each type's vocabulary is built once and shared across threads, so a
    /// normaliser added at run time is not seen for a type already cached.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, IReadOnlySet<string>>
        FlatCache = new();

    private static readonly ConcurrentDictionary<Type, IReadOnlyList<IReadOnlySet<string>>>
        GroupCache = new();

    /// <summary>
    /// Component references and sketch-profile references are resolved by a shared helper per
    /// tool, so they are read in every tool — never once per tool that happens to ship a
    /// normaliser per concept.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<IReadOnlySet<string>>> SharedGroups = new(() =>
    [
        Group(ComponentPathReader.Keys).ToReadOnlySet(),
        Group(SketchProfileReference.Keys).ToReadOnlySet()
    ]);

    /// <summary>
    /// The accepted vocabulary flat — for asking "does this tool take the key at all?", where it
    /// does not matter which sibling alias completes it.
    /// </summary>
    public static IReadOnlySet<string> AcceptedKeys(Type featureToolType) =>
      FlatCache.GetOrAdd(featureToolType, type =>
        new HashSet<string>(AliasGroups(type).SelectMany(group => group), StringComparer.OrdinalIgnoreCase).ToReadOnlySet());

    /// <summary>
    /// The spellings grouped by what they mean. Group SIZE is the signal: a group of many is a
    /// compatibility spelling — alternatives that all say the same, of which one suffices — so
    /// supplying an unrecognised sibling while another alias of the group stands is not a loss.
    /// A group of one is a concept the tool reads under exactly one name, whose absence no sibling
    /// covers.
    /// </summary>
    public static IReadOnlyList<IReadOnlySet<string>> AliasGroups(Type featureToolType) =>
        GroupCache.GetOrAdd(featureToolType, ReadGroups);

    /// <summary>
    /// Builds a fresh list each call so the shared groups are copied, never mutated, when per-tool
    /// groups are appended.
    /// </summary>
    private static IReadOnlyList<IReadOnlySet<string>> ReadGroups(Type featureToolType)
    {
        var groups = new List<IReadOnlySet<string>>(SharedGroups.Value);

        foreach (var normalizer in NormalizersBeside(featureToolType))
        {
            // Static fields of any visibility count: a string field is a one-name group, a string
            // sequence a multi-name alias group, and anything else is ignored.
            foreach (var field in normalizer.GetFields(
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                object? value;
                // Reading a static field can run the type initialiser, which may throw; one bad
                // field must not lose the rest of the vocabulary.
                try { value = field.GetValue(null); }
                catch (Exception) { continue; } // a field that cannot be read is skipped

                var group = value is string one ? Group([one])
                    : value is IEnumerable<string> many ? Group(many)
                    : null;

                // An empty sequence adds no group, so it cannot be mistaken for a concept with no
                // accepted name.
                if (group is { Count: > 0 }) { groups.Add(group.ToReadOnlySet()); }
            }
        }

        return groups;
    }

    private static HashSet<string> Group(IEnumerable<string> keys) =>
        new(keys, StringComparer.OrdinalIgnoreCase);

    /// <summary>Every normaliser declared in the same namespace as the tool.</summary>
    private static IEnumerable<Type> NormalizersBeside(Type featureToolType)
    {
        // A tool in the global namespace has no siblings to match, so it gets only the shared
        // groups.
        var space = featureToolType.Namespace;
        if (space is null) { return []; }

        try
        {
            // The namespace must match exactly, so normalisers in a child namespace are not
            // counted; the suffix match is case-sensitive.
            return featureToolType.Assembly.GetTypes()
                .Where(t => t.Namespace == space && t.Name.EndsWith(NormalizerSuffix, StringComparison.Ordinal));
        }
        catch (ReflectionTypeLoadException) { return []; } // a tool whose deps are absent — fail open
    }
}
