using System.Runtime.CompilerServices;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The hold a sketch is drawn under: sketch inference off, and the sketch manager's AddToDB and
/// DisplayWhenAdded set for the draw, so entities are not snapped off the coordinates the request
/// asked for. Disposing the capture puts the held settings back.
/// </summary>
public sealed class SketchDbCapture : IDisposable
{
    private const string OpenDocuments = "the open documents";
    private const string ListDocuments = "ISldWorks.GetDocuments";
    private const string ADocumentsSketchManager = "a document's sketch manager";
    private const string ReadSketchManager = "IModelDoc2.SketchManager";

    /// <summary>
    /// Inference is an application-wide toggle, unlike the two per-sketch-manager settings below.
    /// </summary>
    private static readonly SystemOptionWrite InferenceOff =
        SystemOptions.Toggle(swUserPreferenceToggle_e.swSketchInference).To(false);

    /// <summary>Ties each sketch manager to the name its settings are reported under.</summary>
    private static readonly ConditionalWeakTable<ISketchManager, string> Names = new();

    /// <summary>The hold this scope is restoring, or null when none had been taken out.</summary>
    private readonly SystemOptionScope? _held;

    private SketchDbCapture(SystemOptionScope? held)
    {
        _held = held;
    }

    /// <summary>
    /// Forbids inference and has entities go straight into the sketch database, so they land at the
    /// coordinates asked for.
    /// </summary>
    public static SketchDbCapture AtExactCoordinates(ISldWorks app, ISketchManager? sketchMgr)
        => Begin(app, sketchMgr, addToDb: true);

    /// <summary>
    /// Forbids inference but keeps entities out of the direct database route, so they still pass
    /// through the sketch solver without snapping.
    /// </summary>
    public static SketchDbCapture ThroughTheSolverWithoutSnapping(ISldWorks app, ISketchManager? sketchMgr)
        => Begin(app, sketchMgr, addToDb: false);

    private static SketchDbCapture Begin(ISldWorks app, ISketchManager? sketchMgr, bool addToDb)
    {
        // With no sketch manager there is nothing to hold; the capture is still returned so a
        // using block disposes it without a null check.
        if (sketchMgr is null)
        {
            return new(null);
        }

        SystemOptionWrite[] wanted =
        [
            InferenceOff,
            AddToDb(sketchMgr).To(addToDb),
            DisplayWhenAdded(sketchMgr).To(false),
        ];
        // If any setting cannot be taken, the draw is refused by throwing, with every fault
        // listed, instead of drawing under settings that would snap entities.
        SystemOptionScope? held = SystemOptionScope.TryHold(app, out IReadOnlyList<SystemOptionFault> faults, wanted);
        return new SketchDbCapture(held
            ?? throw new InvalidOperationException("The sketch could not be set up to draw at the requested coordinates ("
                + string.Join("; ", faults) + "). Drawing now would let inference snap entities off the requested coordinates."));
    }

    /// <summary>
    /// Puts every open document's sketch manager back to DisplayWhenAdded on and AddToDB off — what a
    /// program that drew under a hold may have left behind. A document list or a sketch manager that
    /// cannot be read is reported as a fault rather than passed over in silence.
    /// </summary>
    public static SystemOptionRelease PutBackWhatAProgramLeft(ISldWorks app)
    {
        ArgumentNullException.ThrowIfNull(app);
        IModelDoc2[] documents;
        try
        {
            // The document list is copied first; failing to list it is reported as a single fault
            // with nothing restored.
            documents = [.. OpenDocument.All(app)];
        }
        catch (Exception ex)
        {
            return new SystemOptionRelease(
                [],
                [new SystemOptionFault(OpenDocuments, ListDocuments, "could not be listed (" + ex.Message + ")")]);
        }

        var restored = new List<string>();
        var faults = new List<SystemOptionFault>();
        foreach (IModelDoc2 document in documents)
        {
            ISketchManager? sketchMgr;
            try
            {
                sketchMgr = document.SketchManager;
            }
            catch (Exception ex)
            {
                faults.Add(new SystemOptionFault(ADocumentsSketchManager, ReadSketchManager, "could not be read (" + ex.Message + ")"));
                continue;
            }

            // A document with no sketch manager has nothing to put back and is not a fault.
            if (sketchMgr is null)
            {
                continue;
            }

            // Each document's faults are gathered and the loop goes on, so one bad document does
            // not stop the rest from being restored.
            SystemOptionRelease release = SystemOptionScope.PutTo(app,
            [
                DisplayWhenAdded(sketchMgr).To(true),
                AddToDb(sketchMgr).To(false),
            ]);
            restored.AddRange(release.PutBack);
            faults.AddRange(release.Faults);
        }

        return new SystemOptionRelease(restored, faults);
    }

    // The two sketch-manager settings the hold writes.
    private static SystemOption<bool> AddToDb(ISketchManager sketchMgr)
        => Setting(sketchMgr, nameof(ISketchManager.AddToDB), m => m.AddToDB, (m, v) => m.AddToDB = v);

    private static SystemOption<bool> DisplayWhenAdded(ISketchManager sketchMgr)
        => Setting(sketchMgr, nameof(ISketchManager.DisplayWhenAdded), m => m.DisplayWhenAdded, (m, v) => m.DisplayWhenAdded = v);

    private static SystemOption<bool> Setting(ISketchManager sketchMgr, string setting,
        Func<ISketchManager, bool> read, Action<ISketchManager, bool> write)
        => new SystemOption<bool>(
            new SystemOptionName(NameOf(sketchMgr) + ":" + setting, "ISketchManager." + setting, "ISketchManager." + setting),
            _ => read(sketchMgr),
            (_, v) => write(sketchMgr, v),
            (found, wanted) => found == wanted);

    /// <summary>
    /// The name a sketch manager's settings are reported under: a running number and its document's
    /// title, fixed for as long as the manager lives.
    /// </summary>
    private static string NameOf(ISketchManager sketchMgr) =>
        Names.GetValue(sketchMgr, static manager => $"sketch manager {Interlocked.Increment(ref _named)} of {DocumentOf(manager)}");

    private static string DocumentOf(ISketchManager sketchMgr)
    {
        try
        {
            ModelDoc2? doc = sketchMgr.Document;
            return doc is null ? "no document" : "'" + doc.GetTitle() + "'";
        }
        catch (Exception ex)
        {
            // A title that cannot be read still yields a name, so naming a setting never throws.
            return "a document whose title could not be read (" + ex.GetType().Name + ")";
        }
    }

    private static int _named;

    public void Dispose()
    {
        _held?.Dispose();
    }
}
