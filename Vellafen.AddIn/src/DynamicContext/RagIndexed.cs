namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// What the server reports after indexing: how many chunks it indexed and
/// whether it kept them.
/// </summary>
public sealed record RagIndexed(int Chunks, bool Retained)
{
    /// <summary>
    /// Reports retained so that an empty result never triggers the keeps-nothing hold.
    /// </summary>
    public static readonly RagIndexed Nothing = new(0, true);
}
