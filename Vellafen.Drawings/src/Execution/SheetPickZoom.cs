using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The sheet being fitted, zoomed in so a pick zoomed back out still reads the same
/// (test I-4), and restored when the search stops.
///
/// A drawing sheet is sixty by sixty metres and a pick window only three wide, so at the
/// fitted zoom the sheet's own line weight swallows it — and in a view that draws flat the
/// swallowed pixel is in the depth buffer as well as the colour buffer, so the fill under
/// the box does not read what the sheet read there.
///
/// Zooming in is cosmetic — the view keeps its scale. The move has to be undone: the
/// drawing is saved straight away, and a window left zoomed on the part is configuration
/// data in the file, so the manifest's record that it changed nothing would be a lie
/// (test A-4). Unlike the sheet scale that move is validated and logged, because an unsaved
/// change would outlive the call and be saved with a later, unrelated edit.
/// </summary>
internal sealed class SheetPickZoom : IDisposable
{
    /// <summary>
    /// Picks are flat on the sheet, so both corners of the zoom window sit at zero depth.
    /// </summary>
    private const double OnTheSheet = 0;

    /// <summary>Half the side of the smallest pick worth measuring, metres.</summary>
    private const double SmallestHalfM = 1e-5;

    private const string ZoomMember = "IModelDoc2.ViewZoomTo2";
    private const string FitMember = "IModelDoc2.ViewZoomtofit2";

    private readonly IModelDoc2 _drawing;
    private readonly Action<string> _fault;
    private ModelViewFrame? _usersView;
    private PickBox? _shown;
    private bool _moved;

    public SheetPickZoom(IModelDoc2 drawing, Action<string> fault)
    {
        _drawing = drawing;
        _fault = fault;
    }

    /// <summary>
    /// Whether <paramref name="halfM"/> reaches the point at all — by the same reasoning
    /// as the pick (test O-2): any shape that reaches it out-scores everything a miss
    /// costs, so a reaching shape built later must not be banned by an earlier,
    /// narrower zoom.
    /// </summary>
    public static bool Reaches(double halfM) => halfM >= SmallestHalfM && !double.IsInfinity(halfM);

    /// <summary>
    /// The sheet, centred on the point and zoomed so everything within
    /// <paramref name="halfM"/> of it lies in the window (test O-2). Zoomed the same for
    /// every shape scored at the same point, so their test images are monotone in
    /// overlap area. Null when the sheet could not be moved — the shape is then scored on
    /// the fitted sheet, which reads finer, and that is only a difference of light.
    /// </summary>
    public PickBox? On(SheetPoint at, double halfM)
    {
        if (!Reaches(halfM))
        {
            return null;
        }

        PickBox box = PickBox.Around(at, halfM);
        if (_shown == box)
        {
            return box;
        }

        // The user's view is read only before the first move; later zooms in the same search must
        // not overwrite it with a zoomed frame.
        if (!_moved)
        {
            _usersView = ModelViewFrame.Read(
                _drawing, fault => _fault(Described(fault)));
        }
        _moved = true;
        // Cleared before the zoom so a failed move never leaves a box recorded as shown when the
        // window may be elsewhere.
        _shown = null;

        ComRead<bool> zoomed = ComRead.Attempt(ZoomMember, () =>
        {
            _drawing.ViewZoomTo2(box.MinX, box.MinY, OnTheSheet, box.MaxX, box.MaxY, OnTheSheet);
            return true;
        });
        // Progress is reported after every zoom attempt, whether it succeeded or not.
        SolidWorksThreadProgress.Report();
        if (!zoomed.IsMeasured)
        {
            // Scored on the fitted sheet, which reads finer, and that is only a
            // difference of light -- but the window was left wherever the last call put
            // it, and a window left zoomed out of the drawing is data in the file.
            _fault($"the pick could not be zoomed in on ({zoomed.Describe()})");
            return null;
        }

        // Remembered so a second shape at the same point reuses the window instead of zooming
        // again; a record compares by value.
        _shown = box;
        return box;
    }

    public void Dispose()
    {
        if (!_moved)
        {
            return;
        }
        // Reset first so a second Dispose does nothing and a later On reads the user's view
        // afresh.
        _moved = false;
        _shown = null;

        ModelViewFrame? usersView = _usersView;
        // Fitting the sheet is the fallback only when the user's view was never read or any of its
        // settings failed to restore.
        if (usersView is not null && PutBack(usersView))
        {
            return;
        }
        FitTheSheet();
    }

    private bool PutBack(ModelViewFrame usersView)
    {
        // Every restore fault is reported, and a single one is enough to fall back to fitting the
        // sheet.
        int faults = 0;
        usersView.Restore(fault =>
        {
            faults++;
            _fault(Described(fault));
        });
        return faults == 0;
    }

    private void FitTheSheet()
    {
        ComRead<bool> fitted = ComRead.Attempt(FitMember, () => { _drawing.ViewZoomtofit2(); return true; });
        if (!fitted.IsMeasured)
        {
            _fault($"the view zoomed in for a pick was neither put back nor fitted to the sheet ({fitted.Describe()})");
        }
    }

    private static string Described(ViewFrameFault fault) =>
        $"the view's {fault.Setting} around a zoomed pick: {fault.Stage} {fault.Detail}";
}
