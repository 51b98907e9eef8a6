using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Planning;

/// <summary>The model a part-selected assembly request works on.</summary>
///
/// <remarks>
/// <para>Open by turn: the part is in the assembly, so the turn's own model holds the labels.</para>
/// <para>
/// Closed kept: the assembly the model names matches the one the named parts came from, and is not
/// open, so the turn opens it and draws the parts with the memory that matches it.
/// </para>
/// <para>
/// Closed stolen: no fresh model would ever hold the named parts, and the chat's assembly sits open,
/// so the memory is carried and the open assembly drawn.
/// </para>
/// </remarks>
public abstract record NamedPartsTarget
{
    /// <summary>
    /// The private constructor keeps the two nested records the only kinds of target, so a caller
    /// can switch on Draw and OpenTheAssembly knowing no third case exists.
    /// </summary>
    private NamedPartsTarget()
    {
    }

    /// <summary>The model to draw, or null where the assembly must first be opened.</summary>
    public string? ModelToDraw =>
        (this as Draw)?.ModelPath;

    /// <summary>The target a named-parts selection resolves to.</summary>
    ///
    /// <param name="turnTarget">The open model the turn's own target resolved to; null when there is none.</param>
    /// <param name="scope">The standing part-selection state.</param>
    /// <param name="chatAssembly">The assembly memory the chat signal carried.</param>
    /// <param name="isOpen">Whether the named assembly is currently open.</param>
    public static NamedPartsTarget For(
        string? turnTarget,
        AssemblyBatchSelection? scope,
        string? chatAssembly,
        Func<string, bool> isOpen)
    {
        // The delegate is checked up front, though it is only called on the last branch.
        ArgumentNullException.ThrowIfNull(isOpen);

        // Any one of these keeps the turn's own target: no named parts, the turn already on an
        // assembly, the turn's model naming the parts, or no chat assembly to fall back on. Only
        // past all four is the chat assembly drawn, when open, or opened first.
        return scope is not { NamedPartTokens.Count: > 0 }
            || DrawingDocumentKinds.OfFile(turnTarget) is "assembly"
            || turnTarget is not null && AssemblyBatchPartSelector.Names(scope, turnTarget)
            || chatAssembly is null
                ? new Draw(turnTarget)
                : isOpen(chatAssembly)
                    ? new Draw(chatAssembly)
                    : new OpenTheAssembly(chatAssembly);
    }

    /// <summary>The open document the drawing was asked of.</summary>
    public sealed record Draw(string? ModelPath) : NamedPartsTarget;

    /// <summary>The chat's assembly, which is not open and must be opened first.</summary>
    public sealed record OpenTheAssembly(string AssemblyPath) : NamedPartsTarget;
}
