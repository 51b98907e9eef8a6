using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
///     Whose drawing SolidWorks shows right now, and whether it has been saved yet.
///     <para>
///         Before the first save there is no path at all, so an unsaved drawing in front is told apart from no drawing
///         in front.
///     </para>
/// </summary>
internal sealed class DrawingInFront
{
    /// <summary>The path of a drawing in front that has been saved, and null for one that has not.</summary>
    public string SavedPath { get; }

    /// <summary><c>true</c> while the drawing in front has no path because nothing has been saved yet.</summary>
    public bool IsUnsaved { get; }

    /// <summary>
    /// Only the factories below build instances, so the pairs stay limited: a path with not
    /// unsaved, or null with either flag.
    /// </summary>
    private DrawingInFront(string savedPath, bool isUnsaved)
    {
        // A null path with a false flag means there is no drawing.
        SavedPath = savedPath;
        IsUnsaved = isUnsaved;
    }

    /// <remarks>
    ///     A null path is refused rather than read as unsaved: <see cref="IsUnsaved" /> is the claim that SolidWorks has
    ///     not saved anything yet, and this caller has a path, so a null one can only be a path it failed to give back.
    /// </remarks>
    public static DrawingInFront SavedAt(string path) => string.IsNullOrWhiteSpace(path)
        ? throw new System.ArgumentException("A saved drawing has a path.", nameof(path))
        : new DrawingInFront(path, false);

    public static DrawingInFront Of(ISldWorks swApp)
    {
        // A document that is not a model, or no document, counts as no drawing.
        var model = swApp.ActiveDoc as IModelDoc2;
        // A part or an assembly in front is reported as None, not as a drawing.
        if (model is null || (swDocumentTypes_e)model.GetType() != swDocumentTypes_e.swDocDRAWING)
            return None;

        // An empty or whitespace path is read as a drawing that has never been saved.
        var path = model.GetPathName();
        return !string.IsNullOrWhiteSpace(path)
            ? SavedAt(path)
            : Unsaved;
    }

    /// <summary>
    /// None and Unsaved both have a null path; only IsUnsaved tells them apart.
    /// </summary>
    public static readonly DrawingInFront None = new(null, false);

    /// <summary>A drawing in front with no path to it: SolidWorks has nothing of this drawing saved yet.</summary>
    public static readonly DrawingInFront Unsaved = new(null, true);

    /// <summary>Whether SolidWorks has a drawing in front, saved or not.</summary>
    public bool ShowsADrawing => IsUnsaved || SavedPath is not null;
}
