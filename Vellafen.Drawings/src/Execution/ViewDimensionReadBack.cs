using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Qa.Gates;
using Vellafen.Drawings.Reference;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Reads the dimensions a view currently stands on, and deletes one — the two things the sweep's passes
/// need from a view without either naming a dimension.
/// </summary>
/// <remarks>
/// This is the <i>ambient</i> primitive. The prescribed method — <c>ViewAnnotationIntents</c>, in
/// <c>Vellafen.Drawings.Reference.Dimensions</c> — resolves a spec dimension to a <i>named</i> model
/// dimension and reads the <i>model</i> value. That does not serve here: the relocation sweep must
/// enumerate the dimensions a placed view <i>actually stands on</i>, and the whole point of the sweep is
/// to surface the ones the view-ref dimension names never reached.
/// </remarks>
internal static class ViewDimensionReadBack
{
    /// <summary>
    /// Every dimension currently standing on <paramref name="view"/>: its name, its value, and whether
    /// the model owns its size.
    /// </summary>
    /// <remarks>
    /// One read: the pass consuming it works on this list rather than enumerating again.
    /// </remarks>
    public static List<DimensionOnView> Of(IView view)
    {
        // An empty list is the answer for a view with no dimensions and for one whose enumeration
        // threw; callers cannot tell the two apart.
        var result = new List<DimensionOnView>();
        try
        {
            if (view.GetDisplayDimensions() is not object[] displays) return result;
            // The ordinal counts every slot in the raw array, including non-dimension entries and
            // skipped reads, so it matches the display's position in GetDisplayDimensions rather
            // than its position in the result.
            int ordinal = -1;
            foreach (object displayObj in displays)
            {
                ordinal++;
                if (displayObj is not IDisplayDimension display) continue;
                try
                {
                    // A display with no underlying dimension is skipped without adding an entry,
                    // but its ordinal is still consumed.
                    if (display.GetDimension2(0) is not Dimension dimension) continue;

                    var type = ExtentClaimant.TypeOf(display);
                    // The name is read once and reused both for the identity and for the
                    // model-ownership test below.
                    var name = dimension.FullName;
                    result.Add(new DimensionOnView(
                        DimensionIdentity.Of(name, DrawingViewNames.OrPlaceholder(view), ordinal),
                        UnitConvert.MetersToMm(dimension.GetSystemValue2("")),

                        // The annotation is the handle the receiver writes a move through.
                        // Read it while the view is live: across the dispose it is a loose object,
                        // and the call boundary truncates it into `null` exactly
                        // as it does the display and the dimension beside it.
                        display.GetAnnotation() as IAnnotation,
                        ExtentClaimant.Classify(type, display, dimension, DimensionOwner.IsTheModel(name, null) ?? false),

                        // The type is read here rather than re-asked across the dispose for the same
                        // reason the value is: a `Dimension` is loose.
                        type));
                }
                catch {
                    // A dimension that will not read is skipped; the rest of the view still counts.
                }
            }
        } catch {
            // One view that will not enumerate its dimensions may not poison the whole sweep: the sweep
            // is best-effort, and the current view still has to come home.
        }
        return result;
    }

    /// <summary>
    /// Deletes <paramref name="annotation"/> — the dimension annotation COM object a
    /// <c>GetDisplayDimensions</c> display yields — from <paramref name="drawingModelDoc"/>.
    /// </summary>
    /// <remarks>
    /// <c>DrawingDoc.DeleteDimension</c> is not the tool: it deletes the <i>named</i>,
    /// <i>model</i>-owned dimension, and a view's overall-extent dimension is exactly the kind the view
    /// derived from the model. Selecting the annotation and issuing <c>IModelDocExtension.DeleteSelection2</c>
    /// removes an object only a view owns.
    /// </remarks>
    public static void Delete(IModelDoc2 drawingModelDoc, IAnnotation? annotation)
    {
        // A null annotation means there is nothing to select, so the document's selection is left
        // untouched.
        if (annotation is null) return;
        try
        {
            // Clearing first makes sure the delete removes only this annotation and nothing
            // selected earlier.
            drawingModelDoc.ClearSelection2(true);
            // Select3 with append false replaces the selection, and DeleteSelection2 runs only
            // when the select reports success, so a failed select never deletes something else.
            if (annotation.Select3(false, null))
                drawingModelDoc.Extension.DeleteSelection2(
                    (int)swDeleteSelectionOptions_e.swDelete_Children);
        }
        catch
        {
            // A dimension that resists deletion is left in place: a redundant display is debris, and the
            // claim it made against the view is what the sweep reports if that still leaves the envelope
            // uncovered — a zero, never a destroyed view.
        }
        finally
        {
            // Clearing again in finally leaves no selection behind even when the select or the
            // delete threw; a failure here is ignored so it cannot hide the outcome above.
            try { drawingModelDoc.ClearSelection2(true); } catch { }
        }
    }
}
