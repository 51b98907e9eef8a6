namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>The look-back a draw_sketch_entities run has been shown, and the one key that says
/// where it resumes: From, started 0 with Max wide.
///
/// <para>Relations are published in pages of Max starting at From; <see cref="NextFrom"/> names
/// where the next page starts, or null when nothing is left to publish.</para>
/// </summary>
internal readonly record struct SketchRelationWindow(int From, int Max)
{
    internal const string FromKey = "relationsFrom";

    internal static SketchRelationWindow Read(IReadOnlyDictionary<string, object> input, int max)
    {
        // A missing or negative start is read as 0, so paging always starts inside the list.
        return new SketchRelationWindow(Math.Max(0, ToolInputReader.GetNullableInt(input, FromKey) ?? 0), max);
    }

    internal bool Publishes(int index)
    {
        // Half-open range: with From 10 and Max 5, indices 10 to 14 are published.
        return index >= From && index < From + Max;
    }

    internal int? NextFrom(int relationCount)
    {
        // With 12 relations, From 10 and Max 5 the page ends at 15, past 12, so null; with 20
        // relations the next page starts at 15.
        return relationCount > From + Max ? From + Max : null;
    }
}
