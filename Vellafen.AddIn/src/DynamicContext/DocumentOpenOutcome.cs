using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

// The outcome of one SolidWorks document open: the loaded document when there is one, plus the raw
// load error and warning codes OpenDoc6 reports, any fault it threw, and whether the document came
// back read-only.
public sealed record DocumentOpenOutcome(IModelDoc2 Document, int LoadErrors, int LoadWarnings, Exception Fault, bool OpenedReadOnly)
{
    /// <summary>
    /// The sharing-violation text is shared by the code table and the fault check, so Distinct can
    /// merge the two.
    /// </summary>
    private const string SharingViolation = "another SolidWorks session or another program has the file open";
    private const string MarkedReadOnly = "the file is marked read-only on disk";

    // The named subset of the code, most decisive first, each with its fix direction.
    private static readonly IReadOnlyList<(int bit, string cause)> ErrorCauses =
    [
        (0x10, SharingViolation),
        (0x08, MarkedReadOnly),
        (2, "the file does not exist"),
        (0x2000, "it was saved by a newer SolidWorks version than this one"),
        (0x400, "SolidWorks does not recognise it as a document of that type"),
        (0x10000, "a different document with the same file name is already open; close that one first"),
        (0x200000, "the file is damaged and needs repair"),
        (0x400000, "the file is damaged and needs repair"),
        (0x40000, "SolidWorks is low on memory"),
        (0x800000, "SolidWorks is busy with another operation"),
        (0x100000, "an add-in interrupted the open"),
        (0x20000, "the file is protected by a document-rights system"),
    ];

    // The sentence the transport keeps for a document that would not come back.
    public string FailureMessage(string path)
    {
        var causes = Causes();
        // With no named bit and no recognised fault, the raw code is kept in the message so an
        // unnamed bit is still visible.
        return causes.Count == 0
            ? $"SolidWorks failed to open '{path}' and reported no cause (load error code {LoadErrors}). The file " +
              "may be corrupt, open elsewhere, or saved by a newer SolidWorks version than this one."
            : $"SolidWorks could not open '{path}': {string.Join("; ", causes)}.";
    }

    // For a document opened read-only, the notice saying why and that changes cannot be saved; null otherwise.
    public string ReadOnlyNotice()
    {
        if (!OpenedReadOnly) return null;
        // A sharing violation is checked first; when both warnings are set, only it is reported.
        var why = HasWarning(swFileLoadWarning_e.swFileLoadWarning_SharingViolation)
            ? "another SolidWorks session or another program already has this file open"
            : HasWarning(swFileLoadWarning_e.swFileLoadWarning_ReadOnly)
                ? "the file is marked read-only on disk"
                : "SolidWorks opened it read-only";
        return $"Opened READ-ONLY: {why}. Changes to this document cannot be saved to this file.";
    }

    // Why the open failed: the named bits the code carries, plus a sharing violation recognised
    // from the fault SolidWorks threw.
    private IReadOnlyList<string> Causes()
    {
        var causes = ErrorCauses
            .Where(entry => (LoadErrors & entry.bit) != 0)
            .Select(entry => entry.cause)
            .ToList();
        // The fault is recognised as a sharing violation even when no code bit says so, e.g. an
        // exception with LoadErrors 0.
        if (Fault is not null && Win32IoFailure.IsSharingViolation(Fault))
            causes.Add(SharingViolation);
        return causes.Distinct(StringComparer.Ordinal).ToList();
    }

    private bool HasWarning(swFileLoadWarning_e warning) => (LoadWarnings & (int)warning) != 0;

    public static DocumentOpenOutcome Opened(IModelDoc2 document, int loadErrors, int loadWarnings)
        => new(document, loadErrors, loadWarnings, null, ReadOnlyDocumentGuard.IsOpenedReadOnly(document) ?? false);

    public static DocumentOpenOutcome Failed(int loadErrors, int loadWarnings, Exception fault = null)
        => new(null, loadErrors, loadWarnings, fault, false);

    // The outcome when OpenDoc6 never ran: no document and no codes.
    public static DocumentOpenOutcome NotAttempted { get; } = Failed(0, 0);
}
