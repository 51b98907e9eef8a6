using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The text on the current sheet that a click would pick instead of placing something: every
/// note of every view on the sheet (the sheet's own included) with its box in sheet metres, and
/// the notes or views whose box could not be read.
/// </summary>
internal sealed class PickTargets
{
    private readonly IReadOnlyList<(string Name, double[] Box)> _boxes;

    private PickTargets(IReadOnlyList<(string Name, double[] Box)> boxes, IReadOnlyList<string> unread)
    {
        _boxes = boxes;
        Unread = unread;
    }

    /// <summary>What could not be read, each in words; such text is not tested against a point.</summary>
    public IReadOnlyList<string> Unread { get; }

    public static PickTargets On(IDrawingDoc drawing)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        List<string> unread = [];
        List<(string Name, double[] Box)> boxes = [];
        foreach (IView view in DrawingViewWalk.ViewsOnCurrentSheet(drawing, unread))
        {
            var notes = ComRead.Attempt("IView.GetNotes", () => view.GetNotes() as object[] ?? []);
            if (!notes.IsMeasured)
            {
                unread.Add(notes.Describe());
                continue;
            }

            foreach (INote note in (notes.Value ?? []).OfType<INote>())
            {
                string name = Supplied.Text(ComRead.Attempt("INote.GetName", () => note.GetName()).Value) ?? "a note";
                if (SheetNoteReader.NoteExtent(note) is { } box)
                    boxes.Add(($"note '{name}'", box));
                else
                    unread.Add($"the box of note '{name}'");
            }
        }

        return new PickTargets(boxes, unread);
    }

    /// <summary>What lies under the sheet point (metres), or null when nothing read does.</summary>
    public string? At(double x, double y) =>
        _boxes.Where(entry => x >= entry.Box[0] && x <= entry.Box[2] && y >= entry.Box[1] && y <= entry.Box[3])
            .Select(static entry => entry.Name)
            .FirstOrDefault();

    /// <summary>What lies under the sheet point given as [x, y] in metres.</summary>
    public string? At(double[] point) => point is { Length: >= 2 } ? At(point[0], point[1]) : null;
}

/// <summary>The codes a drawing tool's refusal opens with, for the refusals more than one tool gives.</summary>
internal static class DrawingErrorCodes
{
    /// <summary>The position given would land on something already on the sheet.</summary>
    public const string PlacementRefused = "RC-PLACEMENT-REFUSED";

    /// <summary>The entity the tool acts on could not be found in the view.</summary>
    public const string NoEntity = "RC-NO-ENTITY";
}
