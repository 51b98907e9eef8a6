using Vellafen.Drawings.Execution;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
///     What came of saving an open model or drawing in place. It is a closed record hierarchy: the
///     save either went through, was refused by a guard, or failed.
/// </summary>
internal abstract record InPlaceSaved
{
    /// <summary>
    /// The private constructor lets only the nested records derive, which keeps the hierarchy
    /// closed.
    /// </summary>
    private InPlaceSaved()
    {
    }

    /// <summary>
    ///     The save went through. <see cref="Unrecorded"/> comes from a drawing save and describes a
    ///     write that was not recorded. It is null for a model's own save.
    /// </summary>
    internal sealed record Done(UnrecordedWrite? Unrecorded) : InPlaceSaved
    {
        internal IReadOnlyList<string> Notices => UnrecordedWrite.NoticesOf(Unrecorded);
    }

    internal abstract record NotSaved(string Why) : InPlaceSaved;

    /// Why is the guard's refusal sentence.
    internal sealed record Refused(string Why) : NotSaved(Why);

    /// errors is SolidWorks's own count from the failed save; why is the sentence the caller embeds.
    internal sealed record Failed(int Errors, string Why) : NotSaved(Why);
}

internal sealed class InPlaceSave
{
    private readonly DrawingWriter _drawings;

    internal InPlaceSave(DrawingWriter drawings)
    {
        // A null writer is rejected at construction rather than at the first drawing save.
        _drawings = drawings ?? throw new ArgumentNullException(nameof(drawings));
    }

    /// <summary>
    ///     The refusal sentence for saving an open document in place, or null when the save is
    ///     allowed. A protected path is ruled first; otherwise the drawing-authorship guard's clause
    ///     is used, ended with a period.
    /// </summary>
    internal static string? RefusalFor(IModelDoc2 doc)
    {
        // A protected path is ruled ahead of the drawing-authorship guard
        return ProtectedPathGuard.ExplainForDocument(doc)
               ?? Sentence(DrawingAuthorship.RefusalForSavingInPlace(doc));
    }

    /// <summary>
    ///     The refusal sentence for saving to a path that no open document holds, or null when the
    ///     save is allowed. As in <see cref="RefusalFor"/>, a protected path is ruled first.
    /// </summary>
    internal static string? RefusalForUnopened(string path)
    {
        // A protected path is ruled ahead of the drawing-authorship guard
        return ProtectedPathGuard.ExplainForPath(path) ?? Sentence(DrawingAuthorship.RefusalForSavingUnopened(path));
    }

    /// <summary>
    ///     Saves the open document in place. A drawing goes through the drawing writer; any other
    ///     document uses its own save.
    /// </summary>
    internal InPlaceSaved Save(ISldWorks app, IModelDoc2 doc)
    {
        return doc is IDrawingDoc
            ? SavedDrawing(app, doc)
            : SavedModel(doc);
    }

    /// <summary>
    ///     A drawing save through the drawing writer. A failed save reports the writer's reason, or
    ///     its error and warning counts. A reported success is only accepted once the document no
    ///     longer shows unsaved changes.
    /// </summary>
    private InPlaceSaved SavedDrawing(ISldWorks app, IModelDoc2 drawing)
    {
        // Guards are ruled before the writer is given the path, so a refused drawing is never
        // written.
        var refusal = RefusalFor(drawing);
        if (refusal != null)
        {
            return new InPlaceSaved.Refused(refusal);
        }

        var save = _drawings.Save(app, drawing.GetPathName());
        if (!save.Saved)
        {
            // The writer's own reason is preferred. The error and warning counts are the fallback.
            return new InPlaceSaved.Failed(save.Errors, save.Reason ?? $"errors={save.Errors}, warnings={save.Warnings}");
        }

        // The writer's success is not trusted alone; Landed still checks for unsaved work.
        return Landed(drawing, save.Errors, save.Warnings, new InPlaceSaved.Done(save.Unrecorded));
    }

    /// <summary>
    ///     The model's own silent save. It is checked the same way the drawing's is, so a save that
    ///     reports success but still leaves unsaved changes counts as a failure.
    /// </summary>
    private static InPlaceSaved SavedModel(IModelDoc2 model)
    {
        var refusal = RefusalFor(model);
        if (refusal != null)
        {
            return new InPlaceSaved.Refused(refusal);
        }

        int errors = 0;
        int warnings = 0;
        const int silentSave = 1;
        if (!model.Save3(silentSave, ref errors, ref warnings))
        {
            return new InPlaceSaved.Failed(errors, $"errors={errors}, warnings={warnings}");
        }

        // As with drawings, a save that Save3 reports as successful still has to pass Landed.
        return Landed(model, errors, warnings, new InPlaceSaved.Done(null));
    }

    /// <summary>
    ///     A save has landed when the document no longer reports unsaved work. Otherwise it counts as
    ///     a failure.
    /// </summary>
    private static InPlaceSaved Landed(IModelDoc2 doc, int errors, int warnings, InPlaceSaved.Done done)
    {
        // The Failed result keeps the error count from a save that reported success, so it may be
        // zero.
        return WorkNotOnDisk.In(doc)
            ? new InPlaceSaved.Failed(errors, $"SolidWorks still reports unsaved changes after the save " +
                                              $"(errors={errors}, warnings={warnings})")
            : done;
    }

    /// <summary>
    /// A null clause stays null, so the ?? chains above return null, meaning the save is allowed.
    /// </summary>
    private static string? Sentence(string? clause) => clause == null ? null : clause + ".";
}
