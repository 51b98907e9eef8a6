namespace Vellafen.Drawings.Execution;

/// <summary>
/// A piece of text written onto the sheet, with where in the drawing it was made.
/// </summary>
public sealed record SheetText(string Where, string Text)
{
    /// <summary>The comparison failure for text printed where the numbers do not say it is.</summary>
    public string Describe() => Where + " prints '" + Text + "'";
}
