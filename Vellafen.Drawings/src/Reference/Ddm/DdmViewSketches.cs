using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// The sketches a view lists, as labels: those it marks hidden, those it leaves untold, and those
/// two views mark differently.
/// </summary>
public static class DdmViewSketches
{
    /// <summary>What separates a sketch's name from its component in a label.</summary>
    private const char ComponentSeparator = '@';

    /// <summary>What the untold portion of a description stands after.</summary>
    private const string UntoldSeparator = "; untold ";

    /// <summary>What the labels within each portion are listed with.</summary>
    private const string ListSeparator = ", ";

    /// <summary>A sketch's label: its name, qualified by its component where it belongs to one.</summary>
    public static string Label(string name, string? component) =>
        component is null
            ? name
            : $"{name}{ComponentSeparator}{component}";

    /// <summary>
    /// The label of a listed sketch, built from its own name and component.
    /// </summary>
    public static string Label(DdmViewSketch sketch)
    {
        ArgumentNullException.ThrowIfNull(sketch);

        return Label(sketch.Name, sketch.Component);
    }

    /// <summary>The labels of the sketches the view marks as not shown, or null where it lists no sketches.</summary>
    public static IReadOnlyList<string>? Hidden(DdmView view) => Labels(view, shown: false);

    /// <summary>The labels of the sketches the view lists without saying whether they are shown, or null where it lists no sketches.</summary>
    public static IReadOnlyList<string>? Untold(DdmView view) => Labels(view, null);

    /// <summary>What a view declares: its hidden sketches, then, where there are any, its untold ones.</summary>
    /// <remarks>
    /// <see langword="null"/> where the view lists no sketches at all, which is not the same as an
    /// empty description.
    /// </remarks>
    public static string? Described(DdmView view)
    {
        // Both lists are null together when the view lists no sketches, so this returns null only
        // in that case.
        if (Hidden(view) is not { } told || Untold(view) is not { } left)
        {
            return null;
        }

        // With hidden a, b and untold c the result is "a, b; untold c"; with no untold sketches
        // the suffix is dropped, and with none hidden it starts with the separator.
        return string.Join(ListSeparator, told) + (left.Count == 0 ? "" : UntoldSeparator + string.Join(ListSeparator, left));
    }

    /// <summary>The labels of the sketches both views mark as shown or hidden, but differently — sorted, and empty where either view lists no sketches.</summary>
    public static IReadOnlyList<string> DifferingIn(DdmView reference, DdmView candidate)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(candidate);

        if (reference.Sketches is not { } listed || candidate.Sketches is not { } actual)
        {
            return [];
        }

        // Only the candidate's sketches that say shown or hidden count; where one label appears
        // twice, the first declaration decides.
        var told = actual.Where(sketch => sketch.Shown is not null).GroupBy(Label, StringComparer.Ordinal).ToDictionary(same => same.Key, same => same.First().Shown, StringComparer.Ordinal);

        // Sketches either view leaves untold are never reported, and a label present in only one
        // view is not a difference.
        return listed
            .Where(sketch => sketch.Shown is { } shown && told.TryGetValue(Label(sketch), out var other) && other != shown)
            .Select(Label)
            .OrderBy(label => label, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>The sketches of one kind, by their names — sorted, so the answer does not depend on the order they were declared in.</summary>
    private static IReadOnlyList<string>? Labels(DdmView view, bool? shown)
    {
        ArgumentNullException.ThrowIfNull(view);

        // The filter matches shown exactly, so a null filter picks the untold sketches and false
        // picks the hidden ones; shown sketches are never listed.
        return view.Sketches?.Where(sketch => sketch.Shown == shown).Select(Label).OrderBy(label => label, StringComparer.Ordinal).ToList();
    }
}
