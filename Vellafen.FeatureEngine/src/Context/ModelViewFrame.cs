using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Captures a model view's navigation state before the engine changes it, and puts that state back
/// when the work is done. The state has to be the model view, not the document.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="IModelView.Orientation3"/>, <see cref="IModelView.Translation3"/>,
/// <see cref="IModelView.Scale2"/> and <see cref="IModelView.DisplayMode"/> live on the model view
/// rather than on the document, so the frame is read from the model view and written back through the
/// same object.
/// </para>
/// <para>
/// The work runs once and is never retried here.
/// </para>
/// </remarks>
public sealed class ModelViewFrame
{
    /// <summary>
    /// How far a value SolidWorks reads back may sit from the value that was put back, relative to its
    /// size. Applies equally to the orientation, the translation and the scale, which is why all three
    /// compare within this one tolerance.
    /// </summary>
    private const double ReadBackTolerance = 1e-9;

    /// <summary>The stage value used when the fault is not about a single setting.</summary>
    private const string WholeView = "view";

    /// <summary>The stage value used when the closing redraw is what failed.</summary>
    private const string Redraw = "redraw";

    private readonly IModelDoc2 _doc;
    private readonly IModelView _view;

    // The camera state the frame puts back, as the COM objects and copies of their data.
    private readonly MathTransform _orientation;
    private readonly double[] _orientationData;
    private readonly MathVector _translation;
    private readonly double[] _translationData;
    private readonly double _scale;
    private readonly int _displayMode;

    private ModelViewFrame(IModelDoc2 doc, IModelView view)
    {
        _doc = doc;
        _view = view;
        // The view hands back live objects, so ArrayData is copied now; these copies are what the
        // read-back compares against later.
        _orientation = ComReleaseScope.Own(view.Orientation3!);
        _orientationData = DataOf(_orientation);
        _translation = ComReleaseScope.Own(view.Translation3!);
        _translationData = DataOf(_translation);
        // Scale and display mode are plain values, so reading them once is enough to put them
        // back.
        _scale = view.Scale2;
        _displayMode = view.DisplayMode;
    }

    /// <summary>
    /// Runs <paramref name="work"/> with the model view's camera restored whether it finishes or throws,
    /// so a change the engine made to it does not outlive the command. A fault while restoring is handed
    /// to <paramref name="report"/>, never thrown: the work's outcome, and any exception it carries, is
    /// what the caller sees.
    /// </summary>
    /// <remarks>
    /// <see cref="SolidWorksStopException"/> is the one exception the camera is not restored for: it
    /// passes straight to the caller.
    /// </remarks>
    public static T Around<T>(IModelDoc2 doc, Func<T> work, Action<ViewFrameFault> report)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(work);
        ArgumentNullException.ThrowIfNull(report);

        // A null frame still lets the work run; Restore is then skipped through the
        // null-conditional calls.
        var frame = Read(doc, report);
        T result;
        try
        {
            result = work();
        }
        catch (Exception ex) when (ex is not SolidWorksStopException)
        {
            // Restoring before the rethrow keeps the work's own exception the one the caller sees,
            // since Restore never throws.
            frame?.Restore(report);
            // A bare throw keeps the original stack trace.
            throw;
        }

        frame?.Restore(report);
        return result;
    }

    /// <summary>Reads the model view currently on screen, or <c>null</c> when there is none.</summary>
    /// <remarks>
    /// A document with no model view leaves nothing for the work to change, so no frame is taken and the
    /// work runs on its own — a failure while reading the view is reported and treated the same way,
    /// because the work can still be attempted.
    /// </remarks>
    public static ModelViewFrame? Read(IModelDoc2 doc, Action<ViewFrameFault> report)
    {
        try
        {
            // A document with no active view yields null here, so no frame is built and nothing is
            // restored.
            return ComReleaseScope.Own(doc.ActiveView) is IModelView view ? new ModelViewFrame(doc, view) : null;
        }
        catch (Exception ex)
        {
            report(new ViewFrameFault(ViewFrameStage.Read, WholeView, Describe(ex)));
            return null;
        }
    }

    /// <summary>
    /// Puts the camera state back, then redraws, then checks the read back.
    /// </summary>
    /// <remarks>
    /// Every setting is attempted before any check is made, and the redraw comes before the check. Only
    /// the settings whose put-back returned cleanly are checked.
    /// </remarks>
    public void Restore(Action<ViewFrameFault> report)
    {
        // ToList forces every put-back to run now, before the redraw, instead of lazily inside the
        // read-back loop.
        var restored = Settings().Where(setting => Restored(setting, report)).ToList();
        // The redraw sits between put-back and read-back so the values checked are the ones the
        // view holds after redrawing.
        Redrawn(report);
        foreach (var setting in restored)
        {
            // A setting whose put-back threw was already reported, so it is not read back a second
            // time.
            ReadBack(setting, report);
        }
    }

    private static bool Restored(ViewSetting setting, Action<ViewFrameFault> report)
    {
        try
        {
            setting.PutBack();
            return true;
        }
        catch (Exception ex)
        {
            report(new ViewFrameFault(ViewFrameStage.Restore, setting.What, Describe(ex)));
            return false;
        }
    }

    /// <summary>
    /// The model is redrawn after the camera is put back. A redraw that fails is reported rather than
    /// thrown.
    /// </summary>
    private void Redrawn(Action<ViewFrameFault> report)
    {
        try
        {
            _doc.GraphicsRedraw2();
        }
        catch (Exception ex)
        {
            report(new ViewFrameFault(ViewFrameStage.Restore, Redraw, Describe(ex)));
        }
    }

    /// <summary>
    /// Reads a put-back value back and reports it when it differs; a read that throws is reported as the
    /// mismatch.
    /// </summary>
    private static void ReadBack(ViewSetting setting, Action<ViewFrameFault> report)
    {
        string? differs;
        try
        {
            differs = setting.Differs();
        }
        catch (Exception ex)
        {
            // A read that throws is reported as this setting's mismatch rather than ending the
            // loop, so the later settings are still checked.
            differs = Describe(ex);
        }

        if (differs is not null)
        {
            report(new ViewFrameFault(ViewFrameStage.ReadBack, setting.What, differs));
        }
    }

    /// <summary>The camera settings, in the order they are put back.</summary>
    private ViewSetting[] Settings() =>
    [
        new ViewSetting(
            What: "display mode",
            PutBack: () => _view.DisplayMode = _displayMode,
            Differs: () =>
                _view.DisplayMode == _displayMode ? null : $"reads {_view.DisplayMode}, not {_displayMode}"),

        new ViewSetting(
            What: "orientation",
            PutBack: () => _view.Orientation3 = _orientation,
            Differs: () => Compare(DataOf(ComReleaseScope.Own(_view.Orientation3!)), _orientationData)),

        new ViewSetting(
            What: "scale",
            PutBack: () => _view.Scale2 = _scale,
            Differs: () => Same(_view.Scale2, _scale) ? null : $"reads {_view.Scale2}, not {_scale}"),

        new ViewSetting(
            What: "translation",
            PutBack: () => _view.Translation3 = _translation,
            Differs: () => Compare(DataOf(ComReleaseScope.Own(_view.Translation3!)), _translationData)),
    ];

    /// <summary>
    /// One camera setting: how to put it back and how to tell afterwards whether it was.
    /// </summary>
    /// <remarks>
    /// The differ reports what it read rather than a bare true or false, so the report names the value
    /// that was found.
    /// </remarks>
    private sealed record ViewSetting(string What, Action PutBack, Func<string?> Differs);

    /// <summary>
    /// Only the type name and message are kept, so a fault report stays one line.
    /// </summary>
    private static string Describe(Exception ex) => $"{ex.GetType().Name}: {ex.Message}";

    private static double[]? DataOf(MathTransform transform) =>
        ComReleaseScope.Own(((IMathTransform)transform).ArrayData) as double[];

    private static double[]? DataOf(MathVector vector) =>
        ComReleaseScope.Own(((IMathVector)vector).ArrayData) as double[];

    /// <summary>The mismatch a matrix reads back as, or <c>null</c> when it still matches.</summary>
    private static string? Compare(double[]? read, double[]? expected) =>
        read is null || expected is null
            ? "has no array data to compare"
            : read.Length == expected.Length
              && read.Zip(expected).All(pair => Same(pair.First, pair.Second))
                ? null
                : "reads a different array";

    /// <summary>
    /// Within the tolerance relative to the expected value's size, so a large value's offset does not
    /// fail the read-back.
    /// </summary>
    private static bool Same(double read, double expected) =>
        Math.Abs(read - expected) <= ReadBackTolerance * Math.Max(1.0, Math.Abs(expected));
}
