namespace Vellafen.Drawings.Reference;

using Vellafen.Drawings.Execution;

/// <summary>
/// Whether a dimension being reported on is one of the model's own parameters or one the drawing
/// added to it itself, which are two different things to the person being told about them.
/// </summary>
public static class DimensionOwner
{
    /// <summary>
    /// When the dimension has a name, <c>true</c> unless that name is filed in the drawing itself.
    /// Without a name, the answer is the opposite of <paramref name="isReference"/>, and <c>null</c>
    /// when that is not known either, which callers are expected to render as "unknown".
    /// </summary>
    public static bool? IsTheModel( string? fullName, bool? isReference )
    {
        // A missing, empty or whitespace-only name falls back to the reference flag: a reference
        // dimension counts as the drawing's own, so true becomes false, and an unknown flag stays
        // null.
        if ( string.IsNullOrWhiteSpace( fullName ) ) return isReference is { } r ? !r : null;
        // The name is trimmed so padding cannot hide a drawing-filed name from the resolver.
        return !DimensionTargetResolver.FiledInTheDrawing( fullName.Trim() );
    }
}
