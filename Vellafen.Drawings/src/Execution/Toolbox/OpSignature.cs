using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// How an op is written in a statement, read off its <see cref="ToolSpec"/>: which statement field
/// carries each role, which params the model itself sends, and the one-line signature a refusal
/// and the op index show.
/// </summary>
public static class OpSignature
{
    /// <summary>A tier as the statement schema spells its field: the enum name in camel case ("sheetMm", "semantic").</summary>
    public static string TierName<TTier>(TTier tier) where TTier : struct, Enum
    {
        string name = tier.ToString();
        return name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name[1..];
    }

    /// <summary>
    /// The params a statement's author sends in <c>params</c>: every declared argument that is
    /// neither a role the statement's own fields carry, the reason, nor one only the host may send.
    /// </summary>
    public static IEnumerable<string> ModelParams(ToolSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        HashSet<string> held = Roles(spec);
        held.UnionWith(spec.Op?.HostArguments ?? []);
        return spec.ArgumentSchema.Select(static argument => argument.Name)
            .Where(name => name != "mode" && !held.Contains(name));
    }

    /// <summary>The placement tiers a model-authored statement may use for this op: its placement tiers less the exact ones.</summary>
    public static IEnumerable<PlacementTier> AuthoredPlacements(OpContract op)
    {
        ArgumentNullException.ThrowIfNull(op);
        return op.PlacementTiers.Where(static tier => !OpTiers.IsExact(tier));
    }

    /// <summary>The statement field that carries the named role argument.</summary>
    public static string Role(ToolSpec spec, string argument)
    {
        ArgumentNullException.ThrowIfNull(spec);
        OpContract? op = spec.Op;
        if (argument == "reason") return OpStatementFields.Reason;
        if (op?.Target?.Argument == argument) return OpStatement.TargetField;
        if (op?.PlacementArgument == argument) return OpStatement.PlacementField;
        if (op?.Operands?.Arguments().Contains(argument, StringComparer.Ordinal) == true) return OpStatement.OperandsField;
        if (op?.Attach?.Arguments().Contains(argument, StringComparer.Ordinal) == true)
            return OpStatement.LeaderField + "." + OpLeader.AttachField;
        return OpStatement.ParamsField;
    }

    /// <summary>
    /// The op's signature on one line: its id, the fields it takes, its params (required ones
    /// marked) and when to use it.
    /// </summary>
    public static string Render(ToolSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        OpContract op = spec.Op ?? OpContract.Undeclared;
        HashSet<string> required = spec.ArgumentContract?.Required.ToHashSet(StringComparer.Ordinal) ?? [];
        List<string> fields = [];
        if (op.Target is { } target)
            fields.Add($"{OpStatement.TargetField}: {target.Kind.ToString().ToLowerInvariant()}");
        if (op.Operands is { } operands)
            fields.Add($"{OpStatement.OperandsField}: {string.Join("|", operands.Tiers().Select(TierName))}");
        if (op.Attach is { } attach)
            fields.Add($"{OpStatement.LeaderField}.{OpLeader.AttachField}: {string.Join("|", attach.Tiers().Select(TierName))}");
        if (op.PlacementTiers.Count > 0)
            fields.Add($"{OpStatement.PlacementField}: {string.Join("|", op.PlacementTiers.Select(TierName))}");
        string[] parameters = [.. ModelParams(spec).Select(name => required.Contains(name) ? name + "*" : name)];
        if (parameters.Length > 0)
            fields.Add($"{OpStatement.ParamsField}: {{{string.Join(", ", parameters)}}}");
        fields.Add(OpStatementFields.Reason);
        string use = string.IsNullOrWhiteSpace(op.UseWhen) ? "" : " - use when " + op.UseWhen;
        string not = string.IsNullOrWhiteSpace(op.UseNot) ? "" : "; not for " + op.UseNot;
        return $"{(op.Id.Length > 0 ? op.Id : spec.Name)}({string.Join(", ", fields)}){use}{not}";
    }

    /// <summary>Every argument the statement's own fields carry rather than its params.</summary>
    private static HashSet<string> Roles(ToolSpec spec) =>
        (spec.Op?.RoleArguments() ?? []).Append("reason").ToHashSet(StringComparer.Ordinal);

    private static class OpStatementFields
    {
        public const string Reason = "reason";
    }
}

/// <summary>Who authors the ops the catalogue offers on its own.</summary>
public static class OpAuthoring
{
    /// <summary>An op any author may write, the model included: the ones offered automatically.</summary>
    public const OpAuthors Automatic = OpAuthors.Any;
}

/// <summary>
/// Whether a tool's op contract can stand in the registry: a well-formed op id, and every role
/// and host argument it names declared in the tool's argument schema.
/// </summary>
internal static class OpContractAdmission
{
    /// <summary>Why the spec's op contract cannot be admitted, or null when it can.</summary>
    public static string? Refusal(ToolSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (spec.Op is not { } op)
            return "it declares no op contract";
        if (!OpIds.IsWellFormed(op.Id))
            return $"its op id '{op.Id}' is not a namespace the drawing vocabulary owns and a snake_case verb";
        HashSet<string> declared = spec.ArgumentSchema.Select(static argument => argument.Name).ToHashSet(StringComparer.Ordinal);
        string[] undeclared = [.. op.RoleArguments().Concat(op.HostArguments).Where(name => !declared.Contains(name)).Distinct()];
        return undeclared.Length > 0
            ? $"its op contract names {string.Join(", ", undeclared)}, which its argument schema never declares"
            : null;
    }
}
