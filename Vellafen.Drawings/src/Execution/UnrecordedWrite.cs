using System.Collections.Generic;
using System.IO;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// A drawing that was written to disk though writing it could not be recorded.
///
/// <para>Kept apart from a failure that wrote nothing, because the file now exists
/// at a path that may be reused; the notice says that the next drawing of the same
/// model goes to a new name.</para>
/// </summary>
/// <param name="DrawingPath">The drawing written to disk but unrecorded.</param>
/// <param name="Why">What refused the write, named so the log says more than the consequence.</param>
public sealed record UnrecordedWrite(string DrawingPath, string Why)
{
    /// <summary>One sentence naming the file and the reason.</summary>
    public string Notice =>
        $"'{Path.GetFileName(DrawingPath)}' was written but VELLAFEN could not record that it wrote it ({Why}), " +
        "so its next drawing of this model goes to a new name";

    /// <summary>
    /// Lifts the notice out of a write result, empty where there is nothing to report.
    /// </summary>
    public static IReadOnlyList<string> NoticesOf(UnrecordedWrite? unrecorded) =>
        unrecorded is { } write ? [write.Notice] : [];
}
