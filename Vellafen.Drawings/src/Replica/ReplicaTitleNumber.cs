using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// The file's name in the title block's drawing-number cells — the number a drawing's title block
/// carries is the drawing's file name.
///
/// <para>An element of the properties step: the cells that show the file name show the
/// reference's file name in its place.</para>
/// </summary>
internal static class ReplicaTitleNumber
{
    public const string Element = "drawing number";

    private const string Phase = "properties";

    private const string Unnamed =
        "the reference names no file, so the number its title block showed is unknown and the cell " +
        "that shows the file name still shows the replica's";

    /// <summary>
    /// The 9 is passed through to ReplicaElement with no meaning given here. ReplicaUnshown passes
    /// 1 in the same position.
    /// </summary>
    public static ReplicaElement For(DrawingDocumentModel reference) =>
        new(Phase, Element, context => Show(context, reference), 9);

    private static void Show(ReplicaContext context, DrawingDocumentModel reference)
    {
        // Supplied.Text returning null is taken to mean the reference gave no usable file name, so
        // only the Missed note is logged.
        var file = Supplied.Text(reference.File);
        if (file == null)
        {
            // Nothing names the number, so one note is the report.
            context.Log.Missed(Phase, Element, Unnamed);
            return;
        }

        var note = new List<string>();
        var shown = TitleBlockNumber.ShowInPlaceOfTheFileName(context.Doc, file, note);

        switch (shown)
        {
            // Nothing carries the file name among its text, and nothing went wrong reading.
            case { Cells: 0 } when note.Count == 0:
                break;
            // Cells were found but none took the number, or notes explain a zero, so this is
            // logged as a miss with the notes.
            case { Showing: 0 }:
                context.Log.Missed(Phase, Element,
                    $"no cell shows the number of '{file}': {string.Join("; ", note)}");
                break;
            default:
                context.Log.Outcome(Phase, Element, Shows(file, shown), note);
                break;
        }
    }

    private static string Shows(string file, TitleBlockNumber.Outcome shown) =>
        shown.Showing == shown.Cells
            ? $"the number of '{file}' shows in each of the {shown.Cells} cell(s) that show the file name"
            : $"the number of '{file}' shows in {shown.Showing} of the {shown.Cells} cells that show the file name";
}
