namespace Vellafen.Drawings.Contracts.Standard;

/// <summary>
/// What a drawing sheet should be formatted as: what the reference drawings carry, the
/// sheet of the sheet-making app itself, or an uploaded sheet.
/// </summary>
public static class DrawingTemplateChoices
{
    /// <summary>Format the sheet as learned from the reference drawings.</summary>
    public const string Learned = "learned";

    /// <summary>Use the sheet of the sheet-making app itself.</summary>
    public const string Default = "default";

    /// <summary>Use an uploaded sheet as the drawing format.</summary>
    public const string Artifact = "artifact";

    /// <summary>
    /// What an older client sent when no sheet was uploaded.
    /// </summary>
    private const string LegacyWithoutAnUpload = Default;

    /// <summary>A value a client predating the choices is still sent.</summary>
    private const string LegacyRetiredLearned = Learned;

    /// <summary>The three sources, or null when the value is not one of them.</summary>
    public static string? Parse(string? value) => value is Learned or Default or Artifact ? value : null;

    /// <summary>The source a client's answer means, whether it answered through the new field, the old one, or an uploaded sheet.</summary>
    public static string? Asked(string? artifactId, string? choice, string? legacyMode)
    {
        // An uploaded sheet's identity outranks any choice or legacy mode sent with it.
        if (!string.IsNullOrWhiteSpace(artifactId))
        {
            // A named uploaded sheet is the answer, whatever else was sent.
            return Artifact;
        }
        // A sent choice is final even when unrecognised: Artifact without an identity yields null
        // rather than falling back to the legacy field.
        if (choice is not null)
        {
            // Artifact is refused here because it needs an identity, which was checked above.
            return choice is Learned or Default ? choice : null;
        }
        // Only when no choice was sent is the legacy mode read.
        return AskedByAnOlderClient(legacyMode);
    }

    /// <summary>What an older client answered, read through what this server replaced.</summary>
    private static string? AskedByAnOlderClient(string? mode) =>
        mode is null or LegacyWithoutAnUpload or LegacyRetiredLearned ? Learned : null;

    /// <summary>
    /// What the standard's sheet is formatted as, for a document with nothing chosen or a
    /// client that predates the choices: an upload when there is one, else the given
    /// setting, else what was learned.
    /// </summary>
    public static string Of(bool holdsAnUpload, string? withoutOne) =>
        holdsAnUpload ? Artifact : Parse(withoutOne) ?? Learned;

    /// <summary>Read what a sender put in the field it was exchanging the choice in.</summary>
    /// <param name="choice">The choice the sender put in its own field, if it did.</param>
    /// <param name="legacyMode">What an older sender put in the field it used instead.</param>
    /// <param name="holdsAnUpload">The standard the new template would read is formatted by an uploaded sheet.</param>
    public static string Read(string? choice, string? legacyMode, bool holdsAnUpload) =>
        Parse(choice) ?? Of(holdsAnUpload || legacyMode == Artifact, null);

    /// <summary>The field an older sender read instead, for a new server to hand it.</summary>
    /// <remarks>An uploaded sheet keeps its name; every other choice reads as the default.</remarks>
    public static string LegacyModeOf(string choice) => choice == Artifact ? Artifact : LegacyWithoutAnUpload;

    /// <summary>Whether a drawing is formatted by the chosen sheet, ahead of the active standard's references.</summary>
    public static bool OutranksTheReferences(string? choice) => choice is Default or Artifact;
}
