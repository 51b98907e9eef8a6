using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>MAS1: a tool's own declaration of which checkout it works against.</summary>
public abstract record ToolDocumentScope
{
    /// <summary>
    /// Shared instances; records compare by value, so a fresh instance of the same kind equals
    /// these.
    /// </summary>
    public static readonly ToolDocumentScope PartAndAssemblyScope = new PartAndAssembly();
    public static readonly ToolDocumentScope PartOnlyScope = new PartOnly();
    public static readonly ToolDocumentScope AssemblyOnlyScope = new AssemblyOnly();

    // A part is served unless the scope is assembly-only, an assembly unless it is part-only.
    // A drawing has no model checkout to serve, so no scope serves it; any other kind is not narrowed.
    public bool Serves(string? documentType) =>
        VellafenDocTypes.Is(documentType, VellafenDocTypes.Part) ? this is not AssemblyOnly
        : VellafenDocTypes.Is(documentType, VellafenDocTypes.Assembly) ? this is not PartOnly
        : !VellafenDocTypes.Is(documentType, "Drawing");

    /// <summary>
    /// The private constructor keeps the three nested records as the only scopes, so the checks in
    /// Serves cover every case.
    /// </summary>
    private ToolDocumentScope() { }

    public sealed record PartAndAssembly : ToolDocumentScope;

    public sealed record PartOnly : ToolDocumentScope;

    public sealed record AssemblyOnly : ToolDocumentScope;
}
