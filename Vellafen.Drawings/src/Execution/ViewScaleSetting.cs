namespace Vellafen.Drawings.Execution;

using SolidWorks.Interop.sldworks;

using Vellafen.FeatureEngine.Base;

// Whether a view follows the sheet scale, its parent's scale, or has a scale of its own, read before the view is re-cut and put back on the new view afterwards.
internal sealed class ViewScaleSetting
{
    private const int UseSheetScale = 1;

    private readonly Source _source;
    private readonly double _scale;
    private readonly string _unread;

    /// <summary>
    /// Scale is meaningful only for Own and the unread text only for Unread; the private
    /// constructor keeps the other sources at their defaults.
    /// </summary>
    private ViewScaleSetting(Source source, double scale = 0, string unread = "") { _source = source; _scale = scale; _unread = unread; }

    // What the view is, read before it is cut away. A scale that cannot be read is carried as one that cannot be read rather than mistaken for a plain view.
    public static ViewScaleSetting Of(IView view)
    {
        try
        {
            // UseSheetScale is an integer flag rather than a bool, so only the value 1 counts as
            // following the sheet; it is checked before the parent flag, so a view reporting both
            // is recorded as following the sheet.
            if (view.UseSheetScale == UseSheetScale) return new ViewScaleSetting(Source.Sheet);
            return view.UseParentScale ? new ViewScaleSetting(Source.Parent) : Own(view.ScaleDecimal);
        }
        catch (Exception unread) when (!ComConnectionLost.Describes(unread)) { return new ViewScaleSetting(Source.Unread, unread: unread.GetType().Name + ": " + unread.Message); }
    }

    // A view's own scale is kept only when it is a finite number above zero; anything else is carried as a scale that could not be read.
    private static ViewScaleSetting Own(double scale) => double.IsFinite(scale) && scale > 0 ? new ViewScaleSetting(Source.Own, scale: scale) : new ViewScaleSetting(Source.Unread, unread: $"its own scale read {scale}");

    // Puts the view back on the scale it had: its own scale is applied again, a view that followed the sheet or its parent is linked to it again, and a view that could not be put back is said so.
    public void RestoreOn(IView view, string subject, List<string> warnings)
    {
        switch (_source)
        {
            case Source.Own:
                DrawingViewStage.ApplyScale(view, _scale, subject, warnings);
                break;

            case Source.Unread:
                warnings.Add(subject + ": its scale setting could not be read before the re-cut (" + _unread + "), so it keeps the scale SolidWorks gave the new view");
                break;

            // Sheet and Parent both land here; Relinked tells them apart.
            default:
                var relinked = Relinked(view);
                if (relinked != null) warnings.Add(subject + ": " + relinked);
                break;
        }
    }

    private string? Relinked(IView view)
    {
        try
        {
            if (_source == Source.Sheet)
            {
                // The flag is written only when it differs and then read back, so a setter that
                // SolidWorks silently ignores still produces a warning instead of passing as
                // restored.
                if (view.UseSheetScale != UseSheetScale) view.UseSheetScale = UseSheetScale;
                return view.UseSheetScale == UseSheetScale ? null : "it followed the sheet scale before the re-cut, and SolidWorks would not link it to the sheet scale again";
            }
            if (!view.UseParentScale) view.UseParentScale = true;
            return view.UseParentScale ? null : "it followed its parent view's scale before the re-cut, and SolidWorks would not link it to the parent again";
        }
        catch (Exception unlinked) when (!ComConnectionLost.Describes(unlinked)) { return $"its scale link could not be restored after the re-cut ({unlinked.GetType().Name}: {unlinked.Message})"; }
    }

    private enum Source { Unread, Sheet, Parent, Own }
}
