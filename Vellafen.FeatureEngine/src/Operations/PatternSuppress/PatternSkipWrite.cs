using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.PatternSuppress;

/// <summary>
/// One VARIANT wire shape for pattern definition <c>SkippedItemArray</c>.
/// </summary>
public sealed class PatternSkipWrite
{
    /// <summary>
    /// Receives the pattern family, the pattern definition and the list of indices to write.
    /// </summary>
    private readonly Action<IPatternDefinitionFamily, object, IReadOnlyList<int>> _apply;

    private PatternSkipWrite(string label, Action<IPatternDefinitionFamily, object, IReadOnlyList<int>> apply)
    {
        Label = label;
        _apply = apply;
    }

    public string Label { get; }

    public void Apply(
        IPatternDefinitionFamily family,
        object definition,
        IReadOnlyList<int> indices) => _apply(family, definition, indices);

    /// <summary>
    /// Each element is boxed to object, so the array reaches COM as a VARIANT of VARIANTs and not
    /// as a typed int array.
    /// </summary>
    private static readonly PatternSkipWrite BoxedIndexArray = new(
        "a VARIANT array of boxed indices",
        (family, definition, indices) =>
            family.WriteSkippedItemArray(
                definition,
                indices.Select(static n => (object)n).ToArray()));

    private static readonly PatternSkipWrite IntIndexArray = new(
        "a VARIANT array of int indices",
        (family, definition, indices) =>
            family.WriteSkippedItemArray(definition, indices.ToArray()));

    private static readonly PatternSkipWrite NoValue = new(
        "an empty VARIANT",
        (family, definition, _) => family.WriteSkippedItemArray(definition, null));

    private static readonly PatternSkipWrite ZeroCount = new(
        "ISetSkippedItemArray with a zero count",
        (family, definition, _) => family.ClearSkippedItemsByCount(definition));

    private static readonly PatternSkipWrite[] Listed = { BoxedIndexArray, IntIndexArray };
    /// <summary>
    /// The order is the order the shapes are tried in: an empty VARIANT, then a zero count, then an
    /// int array, which is empty because For picks this set only for an empty list.
    /// </summary>
    private static readonly PatternSkipWrite[] Cleared = { NoValue, ZeroCount, IntIndexArray };

    /// <summary>
    /// Every shape that clears the skip set, so a skip-all spec does not stake
    /// its success on exactly one wire shape.
    /// </summary>
    public static IReadOnlyList<PatternSkipWrite> Widest => Cleared;

    /// <summary>
    /// The shapes that can write <paramref name="desired"/>: the clearing shapes
    /// for an empty list, otherwise a boxed array followed by a plain
    /// <see cref="int"/> array.
    /// </summary>
    public static IReadOnlyList<PatternSkipWrite> For(IReadOnlyList<int> desired)
        => desired.Count == 0 ? Cleared : Listed;

    /// <summary>
    /// Joins the labels in the order they are tried, e.g. "a VARIANT array of boxed indices, then a
    /// VARIANT array of int indices".
    /// </summary>
    public static string Describe(IReadOnlyList<PatternSkipWrite> writes)
        => string.Join(", then ", writes.Select(static write => write.Label));
}
