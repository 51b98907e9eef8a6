namespace Vellafen.AddIn.Core.Drawings.Toolbox;

using System;
using System.Collections.Generic;
using System.IO;

using SolidWorks.Interop.sldworks;

using Vellafen.FeatureEngine.Context;

/// <summary>
/// The guard's verdict: a refusal when the drawing is not the active document, and the warnings
/// about any switch of the active document made on the way.
/// </summary>
public sealed record DocumentGuardVerdict(string? Refusal, IReadOnlyList<string> Warnings);

/// <summary>
/// Brings a drawing to the front before it is written. A drawing that is already active, or that is
/// not open at all, passes as it is; an open drawing behind another document is activated without a
/// rebuild, at most <see cref="MaxActivationsPerRun"/> times a run, and the write is refused when it
/// still is not the active document.
/// </summary>
public sealed class DocumentGuard
{
    /// <summary>The most times one run brings a drawing to the front.</summary>
    public const int MaxActivationsPerRun = 2;

    /// <summary>
    /// Activating without a rebuild leaves the drawing's model state unchanged.
    /// </summary>
    private const int DontRebuildOnActivate = (int)SolidWorks.Interop.swconst.swRebuildOnActivation_e.swDontRebuildActiveDoc;
    private const string NothingActive = "<no active document>";

    private readonly int _allowed;
    private int _activations;

    public DocumentGuard() : this(MaxActivationsPerRun)
    {
    }

    private DocumentGuard(int allowed)
    {
        _allowed = allowed;
    }

    /// <summary>A guard that never switches the active document.</summary>
    public static DocumentGuard Staying() => new DocumentGuard(0);

    /// <summary>How many times this guard has activated a drawing.</summary>
    public int Activations => _activations;

    public DocumentGuardVerdict Check(ISldWorks swApp, string drawingPath)
    {
        if (swApp == null)
            throw new ArgumentNullException(nameof(swApp));

        var warnings = new List<string>();
        string active = ActiveName(swApp);
        if (IsTheDrawing(active, drawingPath))
            return new DocumentGuardVerdict(null, warnings);

        // A drawing not open in SolidWorks passes; this guard only switches between open
        // documents.
        if (OpenDocument.At(swApp, drawingPath) == null)
            return new DocumentGuardVerdict(null, warnings);

        // Staying allows zero, so it refuses any drawing that is open but not in front.
        if (_activations >= _allowed)
            return new DocumentGuardVerdict(Refusal(active, drawingPath, atCap: true), warnings);

        // Counted before the attempt, so a failed activation still uses one of the allowed
        // switches.
        _activations++;
        int error = 0;
        bool activated = swApp.ActivateDoc3(drawingPath, false, DontRebuildOnActivate, ref error) is IModelDoc2;
        warnings.Add("'" + Path.GetFileName(active) + "' was the active document; "
            + (activated
                ? "activated '" + Path.GetFileName(drawingPath) + "'"
                : $"ActivateDoc3 could not activate '{Path.GetFileName(drawingPath)}' (error {error})")
            + $" ({_activations} of {_allowed} this run)");

        // Read again rather than trusting ActivateDoc3's return, so the verdict rests on what is
        // actually in front.
        string nowActive = ActiveName(swApp);
        if (!IsTheDrawing(nowActive, drawingPath))
            return new DocumentGuardVerdict(Refusal(nowActive, drawingPath, atCap: false), warnings);

        return new DocumentGuardVerdict(null, warnings);
    }

    private string Refusal(string active, string drawingPath, bool atCap) =>
        $"RC-FOREIGN-DOC: '{active}' is the active document; the drawing '{drawingPath}' "
        + "was not written"
        + (!atCap
            ? ""
            : _allowed == 0
                ? " — this turn never switches documents, so bring it to the front and ask again"
                : $" — it was already re-activated {MaxActivationsPerRun} times this run, so bring it to the front yourself");

    /// <summary>
    /// Windows paths are compared ignoring case; an unsaved document is compared by its title.
    /// </summary>
    private static bool IsTheDrawing(string active, string drawingPath) =>
        string.Equals(active, drawingPath, StringComparison.OrdinalIgnoreCase);

    private static string ActiveName(ISldWorks swApp)
    {
        if (swApp.ActiveDoc is not IModelDoc2 doc)
            return NothingActive;

        string path = doc.GetPathName();
        if (!string.IsNullOrWhiteSpace(path))
            return path;

        return doc.GetTitle();
    }
}
