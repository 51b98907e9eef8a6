namespace Vellafen.AddIn.Core.Drawings;

using System.Globalization;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Replica;

/// <summary>The run's answers to "is this drawing the kind that gets dated": the dates already printed under each standard the run knows, and the date
/// pattern the computer shows. Building it queries nothing; the printed dates are gathered the first time they are asked for.</summary>
internal static class DrawingDating
{
    /// <summary>The run's answers: the dates already printed under each stored standard, and the computer's short date pattern.</summary>
    public static DatingContext Of(StandardReferences references)
    {
        // Lazy defers reading every stored standard until the dates are first asked for, and reads
        // them once per context however often they are asked for.
        var printed = new Lazy<IReadOnlyList<DatesPrinted>>(() =>
            [.. references.Stored.Select(ReferenceSheet.DatesPrintedBy)]);
        // The pattern is taken from the current culture here, when the context is built, not each
        // time it is read.
        return new DatingContext(
            () => printed.Value,
            ComputerShortDatePattern(CultureInfo.CurrentCulture));
    }

    /// <summary>The rule's answers under <paramref name="standard" /> with no run at hand.</summary>
    public static DatingContext Under(CompanyDrawingStandard standard)
        => Of(new StandardReferences(new ReplicaStore(null), standard?.StandardId, standard));

    /// <summary>The pattern the rule writes a stamp in, absent under the invariant culture.</summary>
    internal static string? ComputerShortDatePattern(CultureInfo culture) => culture.Name.Length > 0 ? culture.DateTimeFormat.ShortDatePattern : null;
}
