namespace Vellafen.Drawings.Execution;

/// <summary>
/// What a save or export came to: whether the file was written, where, SaveAs's error and warning
/// codes, and why not when it was not. The init members carry what was learned after the save.
/// </summary>
public sealed record DrawingSaveResult(bool Saved, string? Path, int Errors, int Warnings, string? Reason)
{
    /// <summary>A save that was refused before SolidWorks was asked.</summary>
    public static DrawingSaveResult NotAttempted(string reason) => new(false, null, 0, 0, reason);

    /// <summary>Earlier drawings of the model that were kept rather than written over.</summary>
    public IReadOnlyList<KeptDrawing> PassedOver { get; init; } = Array.Empty<KeptDrawing>();

    /// <summary>The proven drawing this save replaced, if any.</summary>
    public ProvenDrawing? Replaced { get; init; }

    /// <summary>A write the ledger could not record.</summary>
    public UnrecordedWrite? Unrecorded { get; init; }

    /// <summary>Sheet text still printing the temporary build copy's name after the rebuild.</summary>
    public IReadOnlyList<SheetText> StillPrintsItsBuildName { get; init; } = Array.Empty<SheetText>();

    /// <summary>Why the drawing could not be saved again after its rebuild; null when it was, or needed not be.</summary>
    public string? NotSavedAfterItsRebuild { get; init; }

    /// <summary>What a user is told besides the save itself.</summary>
    public IReadOnlyList<string> Notices => UnrecordedWrite.NoticesOf(Unrecorded);

    /// <summary>
    /// What the saved file may still print of its build copy's name; null when nothing does.
    /// </summary>
    public string? BuildNameFault =>
        StillPrintsItsBuildName.Count > 0
            ? $"it still prints the name of its temporary build copy ({string.Join("; ", StillPrintsItsBuildName.Select(text => text.Describe()))})"
            : NotSavedAfterItsRebuild is { } why
                ? $"it could not be saved again after its rebuild ({why}), so it may print the name of its temporary build copy"
                : null;
}
