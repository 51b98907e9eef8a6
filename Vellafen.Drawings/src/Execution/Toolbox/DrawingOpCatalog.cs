using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Every toolbox primitive the registry knows, as its <see cref="ToolSpec"/>. Built once
/// from the same <see cref="Default"/> registry the toolbox dispatches through, so the
/// advertised op set cannot drift from what actually runs.
/// </summary>
public sealed class DrawingOpCatalog
{
    private readonly DrawingToolRegistry _registry;

    /// <summary>
    /// The op set is copied once here; tools cannot be added to a registry after construction, so
    /// the copy cannot go stale.
    /// </summary>
    public DrawingOpCatalog(DrawingToolRegistry registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        All = [.. registry.All.Select(static tool => tool.Spec)];
    }

    public static DrawingOpCatalog Default { get; } = new(DrawingToolRegistry.Default);

    public IReadOnlyList<ToolSpec> All { get; }

    /// <summary>
    /// Resolves an op id, or else a tool name, to its tool's metadata; null when
    /// neither resolves.
    /// </summary>
    public ToolSpec? Resolve(string opOrAlias)
        => (_registry.ResolveOp(opOrAlias) ?? _registry.Resolve(opOrAlias)) is { } tool ? tool.Spec : null;

    /// <summary>
    /// The automatically authored primitives that read back what they did — through
    /// their own Verify or through the op's observable delta — and whose manifest
    /// wrappers all carry a confirming probe stamp.
    /// </summary>
    public IReadOnlyList<ToolSpec> Offered(WrapperManifest manifest)
    {
        // One resolver is shared across every tool in this call rather than rebuilt for each one.
        var wrappers = new WrapperResolver(manifest);
        return [.. _registry.All
            .Where(tool => tool.Spec.Op.Authors == OpAuthoring.Automatic
                           && (VerifiesItself(tool) || TheGroupReadBackVerifies(tool.Spec))
                           && LiveProven(tool.Spec, wrappers))
            .Select(static tool => tool.Spec)];
    }

    /// <summary>
    /// Legacy edit tools are never taken as self-verifying, even when their type overrides Verify.
    /// </summary>
    private static bool VerifiesItself(IDrawingTool tool)
        => tool is not LegacyEditTool
           && DrawingToolRegistry.OverridesVerify(tool);

    private static bool TheGroupReadBackVerifies(ToolSpec spec)
        => spec.Op.Delta.Observable;

    /// <summary>
    /// A tool with no manifest wrappers is never offered, because nothing could stamp it proven.
    /// </summary>
    private static bool LiveProven(ToolSpec spec, WrapperResolver wrappers)
        => spec.ManifestWrappers.Count > 0
           && DrawingToolRegistry.Unproven(spec, wrappers).Count == 0;
}
