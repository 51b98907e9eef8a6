using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Supplied = Vellafen.Drawings.Contracts.Supplied;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference;
using Vellafen.FeatureEngine.Context;


namespace Vellafen.Drawings.Replica;


/// <summary>
/// What the model a view is of amounts to when drawing it. Two things can be said of the
/// model, and the one that is actually true has to be said, not the one that allows the most
/// to be built.
/// </summary>
internal abstract record ReplicaViewModel
{
    /// <summary>
    /// The private constructor means Drawn and Unresolved are the only cases, so matches over this
    /// record can be exhaustive.
    /// </summary>
    private ReplicaViewModel() { }


    /// <summary>
    /// The model of the view being drawn, either because it is the model being drawn or
    /// because it was found open or opened to read when the recreation looked for it.
    /// </summary>
    public sealed record Drawn(string Path, IModelDoc2 Doc) : ReplicaViewModel;


    /// <summary>
    /// A model the views refer to that could not be found or opened, and why.
    /// </summary>
    public sealed record Unresolved(string File, string Why) : ReplicaViewModel;
}


/// <summary>
/// The model of every view on the reference that is not on the drawing being built.
/// </summary>
/// <remarks>
/// The target is never opened again here: it is standing on the stack with the whole pass
/// underneath it, and drawing it is what this stage exists for. Another view of that same
/// file is of the target no matter what SolidWorks says it is.
/// </remarks>
internal sealed class ReplicaModels
{
    /// <summary>
    /// The empty set, for drawings that are drawn exactly once.
    /// </summary>
    public static ReplicaModels OnlyTheTarget { get; } = new(
        new Dictionary<string, ReplicaViewModel>(StringComparer.OrdinalIgnoreCase),
        new List<Borrowed>());


    /// <summary>
    /// Given as the reason when Of is asked about a file that Resolve did not look up.
    /// </summary>
    private const string NoneOpened = "was not opened for this drawing";


    private const string FlagSeparator = ", ";


    private readonly IReadOnlyDictionary<string, ReplicaViewModel> _others;
    private readonly List<Borrowed> _borrowed;


    private ReplicaModels(IReadOnlyDictionary<string, ReplicaViewModel> others, List<Borrowed> borrowed)
    {
        _others = others;
        _borrowed = borrowed;
    }


    /// <summary>
    /// The model the view is of.
    /// </summary>
    /// <param name="view">The view.</param>
    /// <param name="targetPath">The model being drawn, on whichever path it was given on.</param>
    /// <param name="target">The model being drawn.</param>
    public ReplicaViewModel Of(DdmView view, string targetPath, IModelDoc2 target)
    {
        // A view whose model file is empty or has the target's file name counts as the target,
        // whatever folder its saved path points to.
        var path = OtherThanTheTarget(view.RefModelFile, targetPath);
        if (path is null) return new ReplicaViewModel.Drawn(targetPath, target);

        // A file that Resolve never looked at, for instance one only on sheets that were not
        // passed in, is reported as not opened for this drawing rather than causing a failure.
        return _others.TryGetValue(path, out var target_) ? target_ : new ReplicaViewModel.Unresolved(path, NoneOpened);
    }


    /// <summary>
    /// The file name of every model other than the target that a view on the given sheets is of.
    /// </summary>
    private static IReadOnlyList<string> OthersDrawnOn(DrawingDocumentModel reference, IEnumerable<DdmSheet> sheets, string targetPath)
    {
        return sheets
            .SelectMany(sheet => ReplicaContext.ViewsOn(reference, sheet))
            .Select(view => OtherThanTheTarget(view.RefModelFile, targetPath))
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }


    /// <summary>
    /// Each of the other models, found, borrowed read-only, or reported as unusable.
    /// </summary>
    public static ReplicaModels Resolve(ISldWorks sw, DrawingDocumentModel reference, IEnumerable<DdmSheet> drawnSheets, string targetPath, List<string> warnings)
    {
        var others = new Dictionary<string, ReplicaViewModel>(StringComparer.OrdinalIgnoreCase);
        var borrowed = new List<Borrowed>();

        foreach (var file in OthersDrawnOn(reference, drawnSheets, targetPath))
        {
            // Each file is resolved on its own. A COM failure on one becomes Unresolved for that
            // file and does not stop the others.
            others[file] = Resolved(sw, reference, targetPath, file, borrowed, warnings);
        }
        return new ReplicaModels(others, borrowed);
    }


    private static ReplicaViewModel Resolved(ISldWorks sw, DrawingDocumentModel reference, string targetPath, string file, List<Borrowed> borrowed, List<string> warnings)
    {
        try
        {
            return ResolveOne(sw, reference, targetPath, file, borrowed, warnings);
        }
        catch (COMException ex)
        {
            // Only COMException is caught here. Any other exception from the lookup passes on to
            // the caller of Resolve.
            return new ReplicaViewModel.Unresolved(file, $"could not be looked up in SolidWorks ({ex.Message})");
        }
    }


    /// <summary>
    /// Puts borrowed models back: anything that was opened to read is closed, and anything
    /// SolidWorks held hidden and had to show for the recreation is closed again, which
    /// leaves it hidden, as it was.
    /// </summary>
    /// <returns>
    /// What was put back and how, or what could not be, for the report. Models the recreation
    /// could not have closed, whether it found them open or hidden, stay put: one of them
    /// found hidden may be someone's assembly.
    /// </returns>
    public IReadOnlyList<string> Release(ISldWorks sw)
    {
        var report = new List<string>();
        // Only models this recreation opened, or hidden ones it showed that are still visible, are
        // closed. Models found open and visible, and hidden ones whose visibility cannot be read,
        // are left as they were.
        foreach (var held in _borrowed.Where(OpenedByTheRecreation))
        {
            report.Add(Released(sw, held));
        }
        // The list is cleared even when a close failed, so a second Release closes nothing and
        // reports nothing.
        _borrowed.Clear();

        return report;
    }


    /// <summary>
    /// Where a file's path should have been, in order of preference: the path the reference
    /// drawing gives it relative to the target, re-anchored beside the target, is first, and
    /// the folder the target is in is tried last.
    /// </summary>
    /// <remarks>
    /// The last candidate matters for a reference drawing kept in a different folder from its
    /// models: its own paths point somewhere else, while the new drawing sits beside it.
    /// </remarks>
    private static IReadOnlyList<string> Beside(DrawingDocumentModel reference, string targetPath, string file)
    {
        // A target path with no folder yields an empty folder, so the candidates become paths
        // relative to the current directory.
        var folder = Path.GetDirectoryName(targetPath) ?? "";
        var candidate = new List<string>();

        var relative = RelativeToTheTarget(reference, targetPath, file);
        // The relative path is combined with the target's folder and normalised, so a saved
        // "..\\Sub\\A.SLDPRT" becomes a full path under the target's parent. Distinct below drops
        // it when it is the same as the plain candidate.
        if (relative is not null) candidate.Add(Path.GetFullPath(Path.Combine(folder, relative)));

        candidate.Add(Path.Combine(folder, file));
        return candidate.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }


    /// <summary>
    /// The file name a model is referenced by, or null where nothing is recorded for it or
    /// it is the target.
    /// </summary>
    private static string? OtherThanTheTarget(string? file, string targetPath)
    {
        var name = Supplied.Text(file);
        if (name is null || string.Equals(name, Path.GetFileName(targetPath), StringComparison.OrdinalIgnoreCase)) return null;

        return name;
    }


    /// <summary>
    /// Where a model is, relative to where the target is, as the reference drawing phrases it,
    /// so long as the part is still referenced on the reference drawing at all.
    /// </summary>
    private static string? RelativeToTheTarget(DrawingDocumentModel reference, string targetPath, string file)
    {
        // The target is looked up by its file name, matching how views record RefModelFile.
        var targetPart = LearnedPathOf(reference, Path.GetFileName(targetPath));
        var otherPart = LearnedPathOf(reference, file);
        // Both saved paths are needed, and the target's must have a folder; otherwise there is
        // nothing to make the relative path from.
        if (targetPart is null || otherPart is null || Path.GetDirectoryName(targetPart) is not { Length: > 0 } direct) return null;

        var relative = Path.GetRelativePath(direct, otherPart);
        // GetRelativePath returns the other path unchanged when the two share no common root, such
        // as different drives. A rooted result is therefore dropped and only the
        // file-beside-target candidate is kept.
        return Path.IsPathRooted(relative) ? null : relative;
    }


    /// <summary>
    /// The path a part is learned by, from whichever view of it was saved with one.
    /// </summary>
    private static string? LearnedPathOf(DrawingDocumentModel reference, string file) => reference.Views
        .Where(view => string.Equals(view.RefModelFile, file, StringComparison.OrdinalIgnoreCase))
        .Select(view => Supplied.Text(view.RefModel))
        .OfType<string>()
        .FirstOrDefault(path => string.Equals(Path.GetFileName(path), file, StringComparison.OrdinalIgnoreCase));


    private static ReplicaViewModel ResolveOne(ISldWorks sw, DrawingDocumentModel reference, string targetPath, string file, List<Borrowed> borrowed, List<string> warnings)
    {
        var candidates = Beside(reference, targetPath, file);

        // A model already open on one of the candidate paths is used before any file is opened.
        foreach (var path in candidates)
        {
            var open = OpenDocument.At(sw, path);
            if (open is not null) return Loaded(sw, file, path, open, borrowed);
        }

        // Only the first candidate on disk is tried. If SolidWorks cannot open that one, the
        // remaining candidates are not tried.
        if (candidates.FirstOrDefault(File.Exists) is { } found) return OpenedToRead(sw, file, found, borrowed, warnings);

        return new ReplicaViewModel.Unresolved(file, $"is neither open nor next to '{Path.GetFileName(targetPath)}' (looked for {string.Join(" and ", candidates.Select(static path => $"'{path}'"))})");
    }


    /// <summary>
    /// A model that is open keeps whatever keeps it open.
    /// </summary>
    /// <remarks>
    /// Hidden is not nothing. SolidWorks reports an ordinary <c>.SLDPRT</c> as open but not
    /// visible when only its assembly is shown, and that model can be the one the drawing
    /// was made from. Such a model is opened to be read, and its window is closed again
    /// afterwards, since hidden is what it was.
    /// </remarks>
    private static ReplicaViewModel Loaded(ISldWorks sw, string file, string path, IModelDoc2 open, List<Borrowed> borrowed)
    {
        // A hidden model is opened again through OpenModelToRead so it can be read; if that
        // returns null the hidden document itself is used. It is recorded as FoundHidden either
        // way, so Release closes it only if it is still visible then.
        if (!Visibility(open).ValueOr(true))
        {
            var shown = DrawingSheetSetup.OpenModelToRead(sw, path, out _) ?? open;
            borrowed.Add(new Borrowed(file, shown, Borrowing.FoundHidden));
            return new ReplicaViewModel.Drawn(path, shown);
        }

        borrowed.Add(new Borrowed(file, open, Borrowing.Shown));
        return new ReplicaViewModel.Drawn(path, open);
    }


    /// <summary>
    /// Every model behind a view, whether it is visible right now.
    /// </summary>
    /// <remarks>
    /// Every SolidWorks property here can fail, so the answer is a read that may not have
    /// succeeded: a model found open whose visibility cannot be asked is taken as visible,
    /// and one that is being released is then not closed.
    /// </remarks>
    private static ComRead<bool> Visibility(IModelDoc2 document) => ComRead.Attempt("IModelDoc2.Visible", () => document.Visible);


    /// <returns>True when the recreation opened the model itself, or showed a hidden one that is still shown.</returns>
    private static bool OpenedByTheRecreation(Borrowed held) => held.How switch
    {
        Borrowing.OpenedToRead => true,
        Borrowing.FoundHidden => Visibility(held.Doc).ValueOr(false),

        _ => false,
    };


    /// <summary>
    /// A model that is not open but lies on one of the candidate paths, opened read-only.
    /// </summary>
    private static ReplicaViewModel OpenedToRead(ISldWorks sw, string file, string path, List<Borrowed> borrowed, List<string> warnings)
    {
        var doc = DrawingSheetSetup.OpenModelToRead(sw, path, out var errors);
        if (doc is null) return new ReplicaViewModel.Unresolved(file, $"SolidWorks could not open it read-only from '{path}' ({string.Join(FlagSeparator, SwEnumNames.Flags<swFileLoadError_e>(errors))})");

        // The model is recorded as borrowed before its components are resolved. That way it is
        // still closed on Release even if resolving the components adds warnings.
        borrowed.Add(new Borrowed(file, doc, Borrowing.OpenedToRead));
        DrawingSheetSetup.ResolveAssemblyComponents(doc, warnings);
        return new ReplicaViewModel.Drawn(path, doc);
    }


    /// <returns>What was said about <paramref name="held"/>, put back, closed or not.</returns>
    private static string Released(ISldWorks sw, Borrowed held)
    {
        // The wording depends only on how the model was borrowed. Shown models never reach here,
        // because OpenedByTheRecreation filters them out.
        var borrowed = held.How is Borrowing.FoundHidden ? "was opened from inside the assembly to draw its views" : "was opened read-only to draw its views";
        try
        {
            OpenDocument.Close(sw, held.Doc);
            return $"'{held.File}' {borrowed} and closed again";
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            return $"'{held.File}' {borrowed} and was left open: {ex.GetType().Name}: {ex.Message}";
        }
    }


    /// <summary>
    /// How a model came to be held decides whether Release closes it.
    /// </summary>
    private enum Borrowing
    {
        /// <summary>Already open and left alone.</summary>
        Shown,
        /// <summary>Already open, but hidden, so it was shown to be read and closed again afterwards.</summary>
        FoundHidden,
        /// <summary>Opened read-only for this recreation.</summary>
        OpenedToRead,
    }


    private sealed record Borrowed(string File, IModelDoc2 Doc, Borrowing How);
}


/// <summary>
/// A sketch shown on one view of a recreation because dimensions depend on it.
/// </summary>
/// <param name="Sheet">The sheet on which the view was built.</param>
/// <param name="View">The view whose model carries the sketch.</param>
/// <param name="Sketch">The sketch that was shown.</param>
internal sealed record SketchShownForDimensions(DdmSheet Sheet, DdmView View, string Sketch);
