using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// A lapformátum ideiglenes elrejtése (<see cref="ISheet.SheetFormatVisible"/>), és az
/// eredeti láthatóság visszaállítása a <see cref="Dispose"/> hívásakor.
/// </summary>
internal sealed class SheetFormatVisibility : IDisposable
{
    private readonly ISheet _sheet;
    private readonly bool _restoreTo;
    private readonly bool _changed;

    private SheetFormatVisibility(ISheet sheet, bool restoreTo, bool changed)
    {
        _sheet = sheet;
        _restoreTo = restoreTo;
        _changed = changed;
    }

    /// <summary>A látható formátumot rejtetté teszi. Ha a formátum nem látható, nem
    /// érhető el, vagy nem rejthető el, a <see cref="Dispose"/> semmit nem tesz.</summary>
    public static SheetFormatVisibility Hide(ISheet sheet)
    {
        if (sheet == null)
        {
            // A null or unreadable sheet yields an object whose Dispose does nothing, so callers
            // can always wrap the call in using.
            return new SheetFormatVisibility(null, true, false);
        }

        bool visible;
        try
        {
            visible = sheet.SheetFormatVisible;
        }
        catch
        {
            return new SheetFormatVisibility(null, true, false);
        }

        if (!visible)
        {
            // An already hidden format is left alone; _changed false stops Dispose from making it
            // visible.
            return new SheetFormatVisibility(sheet, false, false);
        }

        try
        {
            sheet.SheetFormatVisible = false;
        }
        catch
        {
            // If hiding fails, nothing changed, so nothing is restored.
            return new SheetFormatVisibility(sheet, true, false);
        }

        return new SheetFormatVisibility(sheet, true, true);
    }

    /// <summary>A formátum eredeti láthatóságát állítja vissza, ha a <see cref="Hide"/> elrejtette.</summary>
    public void Dispose()
    {
        // Restores only what Hide actually changed, so disposing twice just writes the same value
        // again.
        if (_changed && _sheet != null)
        {
            try
            {
                _sheet.SheetFormatVisible = _restoreTo;
            }
            catch
            {
                // A visszaállítás hibáját elnyeljük.
            }
        }
    }
}
