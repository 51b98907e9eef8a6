using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// What SolidWorks prints on a view's label.  That is <b>not</b> the view's name: a section,
/// detail or auxiliary view is labelled with the letter of its section line, detail circle or
/// projection arrow, and a section view is printed with both ends of it (<c>A-A</c>).
/// </summary>
internal static class ViewPrintedLabel
{
    /// <summary>The label SolidWorks will print for <paramref name="view"/>, or a label derived
    /// from its type and name when it will not say.</summary>
    public static string Of(IView view, int typeRaw, string name,
        ICollection<string> diagnostics)
    {
        var label = Read(view, typeRaw, name, diagnostics);
        // Types without a marker, and any read that failed or returned nothing, fall back to a
        // label built from the view's type and name.
        if (label is null) return DrawingReadVocabulary.DependentLabel(
            DrawingReadVocabulary.ViewType(typeRaw, null, name), name);

        // A section view names one section, but is printed with both ends of it.
        return typeRaw == (int)swDrawingViewTypes_e.swDrawingSectionView
            ? $"{label}-{label}" : label;
    }

    private static string? Read(IView view, int typeRaw, string name, ICollection<string> diagnostics)
    {
        try
        {
            // Only section, detail and auxiliary views take their letter from a marker on the
            // parent view; every other type yields null here.
            string? label = typeRaw switch
            {
                (int)swDrawingViewTypes_e.swDrawingSectionView => (view.GetSection() as IDrSection)?.GetLabel(),
                (int)swDrawingViewTypes_e.swDrawingDetailView => (view.GetDetail() as IDetailCircle)?.GetLabel(),
                (int)swDrawingViewTypes_e.swDrawingAuxiliaryView => (view.GetProjectionArrow() as IProjectionArrow)?.GetLabel(),
                _ => null
            };
            // A blank marker label counts as none, and the letter is upper-cased so that "a" and
            // "A" give the same printed label.
            return Supplied.Text(label)?.ToUpperInvariant();
        }
        catch (System.Exception e)
        {
            // Only the exception type is recorded, and the caller falls back to a derived label
            // instead of failing the whole read.
            diagnostics.Add("view '" + name + "' printed label: " + e.GetType().Name);
            return null;
        }
    }

}
