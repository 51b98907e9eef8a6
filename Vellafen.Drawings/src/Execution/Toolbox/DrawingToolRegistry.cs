using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// One hop's admission answer for one tool: exposed when no dark reason holds it back.
/// </summary>
public sealed record ToolExposure(IDrawingTool Tool, string? DarkReason)
{
    public bool Exposed => DarkReason is null;
}

/// <summary>
/// The toolbox primitives exposed to the model. Every name a caller can run resolves
/// through here, and only one code path — <see cref="Default"/> — admits tools.
/// </summary>
public sealed class DrawingToolRegistry
{
    /// <summary>The hops an unproven wrapper holds dark; the other hops neither need it nor attest it.</summary>
    public const ToolHops StampGatedHops =
        ToolHops.Compile | ToolHops.Amend | ToolHops.QaAuto | ToolHops.QaUser;

    private static readonly IReadOnlySet<string> DeclaredNames =
        DrawingEditToolNames.Declared.ToHashSet(StringComparer.Ordinal).ToReadOnlySet();

    private readonly Dictionary<string, IDrawingTool> _byName;
    private readonly Dictionary<string, IDrawingTool> _byOp;

    /// <summary>
    /// Any refused tool throws from the constructor, so a registry either admits every tool given
    /// or does not exist. Because Default is built from this, a bad tool fails the type
    /// initialiser.
    /// </summary>
    public DrawingToolRegistry(IEnumerable<IDrawingTool> tools)
    {
        if (tools is null) throw new ArgumentNullException(nameof(tools));
        All = [.. tools];
        // Lookups ignore case, while the declared-name check in Admit is ordinal. So two names
        // differing only in case are refused as duplicates.
        _byName = new Dictionary<string, IDrawingTool>(StringComparer.OrdinalIgnoreCase);
        _byOp = new Dictionary<string, IDrawingTool>(StringComparer.OrdinalIgnoreCase);
        foreach (IDrawingTool tool in All) Admit(tool);
        Names = [.. All.Select(static tool => tool.Spec.Name)];
        Structural = NamesOfKind(EditToolKind.Structural);
        Annotation = NamesOfKind(EditToolKind.Annotation);
        Reads = [.. All.Where(static tool => tool.Spec.Category == ToolCategory.Read)
                       .Select(static tool => tool.Spec.Name)];
    }

    /// <summary>The registry every caller shares — the only place tools are admitted.</summary>
    public static DrawingToolRegistry Default { get; } = new(DrawingToolCatalogue.Tools());

    /// <summary>Every admitted tool, in admission order.</summary>
    public IReadOnlyList<IDrawingTool> All { get; }

    public string[] Names { get; }
    public string[] Structural { get; }
    public string[] Annotation { get; }
    public string[] Reads { get; }

    /// <summary>
    /// Null or unknown names resolve to null and do not throw.
    /// </summary>
    public IDrawingTool? Resolve(string? name)
        => name is not null && _byName.TryGetValue(name, out IDrawingTool? tool) ? tool : null;

    /// <summary>
    /// True when <paramref name="name"/> names a mutating primitive. An unknown name
    /// answers true.
    /// </summary>
    public bool Mutates(string? name) => Resolve(name)?.Spec.Mutates ?? true;

    /// <summary>Resolves an op id to its tool; null when no tool registered it.</summary>
    public IDrawingTool? ResolveOp(string? op)
        => op is not null && _byOp.TryGetValue(op, out IDrawingTool? tool) ? tool : null;

    /// <summary>
    /// The hop's exposures, each with the reason the manifest holds its tool dark, if any.
    /// </summary>
    public IReadOnlyList<ToolExposure> Exposed(ToolHops hop, WrapperManifest manifest)
    {
        WrapperResolver wrappers = new(manifest);
        // A tool is listed only for hops it declares. The dark reason is empty on hops outside
        // StampGatedHops, even when wrappers are unproven.
        return [.. All.Where(tool => tool.Spec.Hops.HasFlag(hop))
                      .Select(tool => new ToolExposure(tool, DarkReason(tool.Spec, hop, wrappers)))];
    }

    /// <summary>
    /// The spec's manifest wrappers whose resolved wrapper carries no confirming probe
    /// stamp, in the spec's order.
    /// </summary>
    internal static IReadOnlyList<string> Unproven(ToolSpec spec, WrapperResolver wrappers)
        => [.. spec.ManifestWrappers.Where(wrapper =>
               !WrapperProbeStampPolicy.IsConfirmation(wrappers.ResolveByName(wrapper).Wrapper))];

    private static string? DarkReason(ToolSpec spec, ToolHops hop, WrapperResolver wrappers)
    {
        // Hops outside the gated set are never held dark.
        if (!StampGatedHops.HasFlag(hop)) return null;
        // An unstamped wrapper holds its dependent tool dark on every gated hop.
        IReadOnlyList<string> unproven = Unproven(spec, wrappers);
        return unproven.Count > 0
            ? $"{spec.Name} is dark for {hop}: {string.Join(", ", unproven)} carr{(unproven.Count == 1 ? "ies" : "y")} "
                + "no confirmed probe stamp"
            : null;
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure throws naming the tool. The maps are
    /// written only after every check passes, so a refused tool leaves no partial entry.
    /// </summary>
    private void Admit(IDrawingTool tool)
    {
        ToolSpec spec = tool.Spec;
        // Only a declared name may register, so a name cannot drift between the
        // registry and a caller's case label.
        if (!DeclaredNames.Contains(spec.Name))
            throw Refused(spec, $"'{spec.Name}' is not a {nameof(DrawingEditToolNames)} const, so no code path can name it");
        if (_byName.ContainsKey(spec.Name)) throw Refused(spec, "that name is already registered");
        // The "reason" argument is what marks a contract as a DrawingEditToolArguments row.
        if (!spec.ArgumentContract.Required.Contains("reason", StringComparer.Ordinal))
            throw Refused(spec, "its argument contract is not a DrawingEditToolArguments row");
        if (spec.Hops == ToolHops.None) throw Refused(spec, "it names no hop it may run in");
        if (Unschematized(spec) is { Count: > 0 } invented)
            throw Refused(spec, "its argument schema never declares " + string.Join(", ", invented)
                + ", so the model is asked for an argument it is never shown");
        if (spec.BudgetMs <= 0)
            throw Refused(spec, "its dispatch budget is not positive");
        // A tool filed under Read must not mutate the sheet.
        if (spec.Category == ToolCategory.Read && spec.Mutates)
            throw Refused(spec, "it is filed under Read but names an undo, so every caller that skips reads would skip a change to the sheet");
        // A mutating tool reads back what it changed, so it must bring its own Verify.
        if (spec.Mutates && !OverridesVerify(tool))
            throw Refused(spec, "it mutates the drawing and never reads back what it claims to have changed");
        string? contractRefusal = OpContractAdmission.Refusal(spec);
        if (contractRefusal is not null) throw Refused(spec, contractRefusal);
        // One op id, one tool.
        if (_byOp.TryGetValue(spec.Op.Id, out IDrawingTool? owner))
            throw Refused(spec, $"op '{spec.Op.Id}' is already registered for {owner.Spec.Name}");
        // Name and op maps are filled together, so ResolveOp and Resolve always agree on admitted
        // tools.
        _byName[spec.Name] = tool;
        _byOp[spec.Op.Id] = tool;
    }

    /// <summary>The names of the admitted tools of one kind, in registry order.</summary>
    private string[] NamesOfKind(EditToolKind kind)
        => [.. All.Where(tool => tool.Spec.Kind == kind).Select(static tool => tool.Spec.Name)];

    /// <summary>
    /// Every argument the contract names, required or in a one-of group, that no
    /// schema row declares.
    /// </summary>
    private static IReadOnlyList<string> Unschematized(ToolSpec spec)
    {
        // Schema names are compared ordinally here, unlike the case-insensitive registry lookups.
        HashSet<string> declared = spec.ArgumentSchema
            .Select(static argument => argument.Name)
            .ToHashSet(StringComparer.Ordinal);
        return [.. spec.ArgumentContract.Required
            .Concat(spec.ArgumentContract.OneOf.SelectMany(static group => group))
            .Where(argument => !declared.Contains(argument))];
    }

    private static InvalidOperationException Refused(ToolSpec spec, string reason)
        => new(spec.Name + " cannot register: " + reason);

    /// <summary>
    /// Whether the tool's type implements Verify itself rather than taking the
    /// interface's default.
    /// </summary>
    internal static bool OverridesVerify(IDrawingTool tool)
    {
        // Reflection compares the declaring type. A Verify inherited from a base class still
        // counts as an override, because only the interface's own default is rejected.
        System.Reflection.InterfaceMapping map = tool.GetType().GetInterfaceMap(typeof(IDrawingTool));
        for (int i = 0; i < map.InterfaceMethods.Length; i++)
            if (map.InterfaceMethods[i].Name is nameof(IDrawingTool.Verify))
                return map.TargetMethods[i].DeclaringType != typeof(IDrawingTool);
        // Reached only if the interface map lists no Verify.
        return false;
    }
}
