using Vellafen.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The outcome of an in-document save, decomposed.
/// <para>
/// The guard's verdict, the value <c>Save3</c> reported and its error and warning output
/// parameters are all kept, so a caller can tell a refusal apart from a failed write.
/// </para>
/// </summary>
public readonly record struct InPlaceSaveResult(
    ProtectedPathVerdict Governed,
    bool Reported,
    int Errors,
    int Warnings)
{
    /// <summary>
    /// The guard refused before <c>Save3</c> ran, so nothing was written. It is derived,
    /// not supplied, so the record cannot claim "refused" while also reporting that a
    /// write succeeded.
    /// </summary>
    public bool Refused => Governed.Refuses;

    /// <summary>
    /// The only condition under which a caller may say the file was saved.
    /// </summary>
    public bool Written => !Refused && Reported;
}

/// <summary>
/// Saves the document behind an open <see cref="IModelDoc2"/>, landing on its EXISTING
/// path.
///
/// The document is first evaluated by <see cref="ProtectedPathGuard"/>; when the guard
/// refuses, nothing is written.
/// </summary>
public static class InPlaceDocumentSave
{
    /// <summary>
    /// <c>swSaveAsOptions_Silent</c> (1): apply the save without the Save As dialog.
    /// Silent, not "copy": no new path is chosen and nothing is asked of the user.
    /// </summary>
    private const int ThisDocumentOnlyAndSilently = 1;

    /// <summary>
    /// Overwrite the document at its EXISTING path: no dialog, no new location.
    /// <para>
    /// There is deliberately no path parameter and no copy option, because either would
    /// let a caller land the document somewhere other than where it lives.
    /// </para>
    /// </summary>
    public static InPlaceSaveResult Save(IModelDoc2 doc)
    {
        // The guard runs before anything touches the file, so a refused document is never written;
        // the result keeps the verdict so callers can tell refusal from failure.
        var verdict = ProtectedPathGuard.EvaluateDocument(doc);
        // On refusal the reported value is false and both counts are zero, since Save3 never ran.
        if (verdict.Refuses)
            return new InPlaceSaveResult(verdict, false, 0, 0);

        // Save3 fills these through ref parameters; starting at zero means a call that sets
        // neither reports no errors or warnings.
        var errors = 0;
        var warnings = 0;
        // The returned bool is kept as is; Written also requires the guard not to refuse, and
        // errors or warnings may be nonzero even when this is true.
        var saved = doc.Save3(ThisDocumentOnlyAndSilently, ref errors, ref warnings);
        return new InPlaceSaveResult(verdict, saved, errors, warnings);
    }
}
