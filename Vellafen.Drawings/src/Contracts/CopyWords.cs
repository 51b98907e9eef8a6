namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The fields in which the model quotes the request's own words asking for a copy of a reference
/// drawing, or for a drawing other than such a copy, and the descriptions of what each means.
/// </summary>
public static class CopyWords
{
    /// <summary>
    /// Field name the model writes into; it must match the schema property the description is
    /// attached to.
    /// </summary>
    public const string Recreate = "recreateSaid";

    public const string NotACopy = "notACopySaid";

    /// <summary>
    /// Descriptions shown to the model; the quoted examples mark the line between a copy and
    /// something else.
    /// </summary>
    public const string RecreateMeans =
        "The user's own words, copied exactly in their language, that asked to copy a reference " +
        "drawing: 'recreate this drawing', 'exactly like the attached one', 'comme celui joint'. " +
        "Omit it otherwise. It only words the answer; it never decides whether a drawing is a copy.";

    /// <summary>
    /// Without these words the default is a plain copy, so the wording sets how far a request can
    /// override the reference.
    /// </summary>
    public const string NotACopyMeans =
        "Only when the model has its own reference drawing, stored or attached: the user's own " +
        "words, copied exactly in their language, that asked for a drawing other than a copy of " +
        "it. A new drawing instead: 'don't copy the old one', 'from my standard, not a copy'. " +
        "Content of their own choosing: 'on A3', 'at 1:2', 'only the front and top views', 'without " +
        "the section'. Not such words: 'make a drawing', 'a new drawing', 'draw this', 'recreate it " +
        "1:1', and content the model cannot carry, such as a flat pattern of an assembly. Without " +
        "these words the drawing is that copy and nothing else the request sets is applied to it.";
}
