using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Judges the shape of an <see cref="OpStatement"/> and nothing else. Every
/// ground it resolves — the op, the sheet, the named entities — is handed to
/// it already read, which keeps this a pure function of its arguments. It
/// never touches a tool: the answer it owes is an <see cref="OpFault"/> or
/// <c>null</c>.
/// </summary>
internal static class OpStatementShape
{
    private const string CoordinateSeparator = ", ";
    private const string CoordinateFormat = "0.###";

    /// <summary>
    /// Built from doubles so the message prints the same 0 and 1 the bounds use.
    /// </summary>
    private static readonly string NormalizedSheet =
        $"{0d} to {1d} along each side";

    /// The first fault in the statement's shape, or null when it has none.
    public static OpFault? Fault(OpStatement statement, ToolSpec spec, OpTurn turn) =>
        ReasonFault(statement)
        ?? SourceFault(statement.Source)
        ?? TargetFault(statement, spec)
        ?? OperandsFault(statement.Operands, spec, turn)
        ?? LeaderFault(statement.Leader, spec, turn)
        ?? (statement.Style is null ? null : Bad($"{spec.Op.Id} takes no style"))
        ?? PlacementFault(statement.Placement, spec, turn)
        ?? ParamsFault(statement.Params, spec, turn)
        ?? ExpectsFault(statement.Expects);

    /// A statement says why it runs; that reason is recorded with its edit
    /// and shown to the user, so it is required.
    private static OpFault? ReasonFault(OpStatement statement) =>
        string.IsNullOrWhiteSpace(statement.Reason)
            ? Bad("say why the statement runs in reason; it is recorded with the "
                  + "edit and shown to the user")
            : null;

    /// Where the reproduction came from is part of what is reproduced, so it
    /// is required and of a named kind — and a kind that cannot carry its own
    /// referent is refused here instead of becoming an unexplained claim.
    private static OpFault? SourceFault(OpSource source)
    {
        // Kinds are compared ordinally, so case or spelling variants are refused.
        if (!OpSourceKinds.All.Contains(source.Kind, StringComparer.Ordinal))
        {
            return Bad($"source.kind '{source.Kind}' is not one of "
                       + string.Join(CoordinateSeparator, OpSourceKinds.All));
        }

        if (source.Kind == "standard" && string.IsNullOrWhiteSpace(source.RuleId))
        {
            return Bad("a standard source names the rule it applies in source.ruleId");
        }

        // Model and reference sources must name their referent. Other kinds need no refId.
        return source.Kind is "model" or "reference"
               && string.IsNullOrWhiteSpace(source.RefId)
            ? Bad($"a {source.Kind} source names what it came from in source.refId")
            : null;
    }

    /// A target is required exactly when the op takes one and requires its
    /// argument, and is refused on an op that takes none — the entities the
    /// op names travel in `operands`, never here.
    private static OpFault? TargetFault(OpStatement statement, ToolSpec spec)
    {
        bool given = !string.IsNullOrWhiteSpace(statement.Target);
        if (spec.Op.Target is not { } needed)
        {
            return given ? Bad($"{spec.Op.Id} takes no target") : null;
        }

        // If the target argument is optional, leaving the target out is accepted.
        return given || !spec.ArgumentContract.Required.Contains(needed.Argument, StringComparer.Ordinal)
            ? null
            : Bad($"{spec.Op.Id} needs a target: the {needed.Kind.ToString().ToLowerInvariant()} it acts on");
    }

    /// Checks every operand the statement would resolve.
    private static OpFault? OperandsFault(
        IReadOnlyList<EntityRef> operands, ToolSpec spec, OpTurn turn)
    {
        // An empty operand list is always accepted, even on an op that takes no operands.
        if (operands.Count == 0)
        {
            return null;
        }

        if (spec.Op.Operands is not { } binding)
        {
            return Bad($"{spec.Op.Id} takes no operands");
        }

        return RefsFault(operands, binding, spec, turn, "operands");
    }

    /// Checks the statement's own leader. What it attaches to is an operand
    /// like any other — the same tiers — resolved through the op's `attach`
    /// binding, with `tip` left out because the tool draws that itself.
    private static OpFault? LeaderFault(OpLeader? leader, ToolSpec spec, OpTurn turn)
    {
        if (leader is null)
        {
            return null;
        }

        if (spec.Op.Attach is not { } attach)
        {
            return Bad($"{spec.Op.Id} takes no leader");
        }

        // Any tip sent by the statement is refused, even a valid one, because the tool places the
        // tip itself.
        if (leader.Tip is not null)
        {
            return Bad($"{spec.Op.Id} draws its own leader tip; send leader.attach only");
        }

        return leader.Attach is not { } onto
            ? Bad("a leader names what it attaches to in leader.attach")
            : RefsFault([onto], attach, spec, turn, "leader.attach");
    }

    /// The tiers, the semantic kind set, and cardinality for a resolved set
    /// of refs — the part of an operand and of a leader that is the same
    /// either way.
    private static OpFault? RefsFault(
        IReadOnlyList<EntityRef> refs, OperandBinding binding, ToolSpec spec, OpTurn turn,
        string role)
    {
        // Each ref is checked on its own first, so a bad tier is reported before any count or
        // mixing problem.
        foreach (var entity in refs)
        {
            if (RefFault(entity, binding, spec, turn, role) is { } fault)
            {
                return fault;
            }
        }

        // One semantic ref cannot be combined with ids or with another semantic ref. A single
        // semantic ref is accepted.
        if (refs.Count(entity => entity.Semantic is not null) > 0 && refs.Count > 1)
        {
            return Bad($"{role} are either ids or one semantic ref, never a mix");
        }

        // More than one id is accepted only if a lead argument takes the first or the id argument
        // is a list.
        return refs.Count <= 1 || binding.LeadArgument is not null || spec.IsList(binding.IdArgument)
            ? null
            : Bad($"{spec.Op.Id} takes one {role} id, not {refs.Count}");
    }

    /// One ref: its tier must be one the binding resolves — a model-authored
    /// statement may not use an exact tier — and a semantic ref carries only
    /// a kind the op is bound to, with the value those kinds require.
    private static OpFault? RefFault(
        EntityRef entity, OperandBinding binding, ToolSpec spec, OpTurn turn,
        string role)
    {
        if (entity.Tier() is not { } tier)
        {
            return Bad($"each of {role} names exactly one of "
                       + Names(Enum.GetValues<OperandTier>()));
        }

        // The author check runs before the binding check. A model using an exact tier gets
        // RC-EXACT-TIER even when the op could not resolve that tier anyway.
        if (turn.Author == OpAuthor.Model
            && OpTiers.IsExact(tier))
        {
            return Exact(
                $"{role} by {OpSignature.TierName(tier)} is exact; a model-authored "
                + $"statement names an entity by id or by semantic ref");
        }

        if (!binding.Tiers().Contains(tier))
        {
            return Unsupported(
                $"{spec.Op.Id} resolves {role} by {Names(binding.Tiers())}, "
                + $"not by {OpSignature.TierName(tier)}");
        }

        return entity.Semantic is { } semantic ? SemanticFault(semantic, binding, spec) : null;
    }

    private static OpFault? SemanticFault(
        SemanticRef semantic, OperandBinding binding, ToolSpec spec)
    {
        if (!binding.Semantics.ContainsKey(semantic.Kind))
        {
            return Bad($"{spec.Op.Id} resolves semantic refs of kind "
                       + $"{string.Join(CoordinateSeparator, binding.Semantics.Keys)}; "
                       + $"'{semantic.Kind}' is not one");
        }

        bool valued = SemanticRefKinds.Valued.Contains(semantic.Kind, StringComparer.Ordinal);
        bool hasValue = !string.IsNullOrWhiteSpace(semantic.Value);
        // A valued kind needs a non-blank value, and any other kind must have none. A mismatch
        // either way is a fault.
        return valued == hasValue
            ? null
            : Bad(valued
                ? $"a {semantic.Kind} ref names the {semantic.Kind} it means in value"
                : $"a {semantic.Kind} ref takes no value");
    }

    /// What a placement may name depends on the op resolving it: a tool that
    /// places takes the tiers its op declares, while one that does not place
    /// at all takes none. A model-authored statement places by an exact tier
    /// only on an op that positions an element.
    private static OpFault? PlacementFault(Placement? placement, ToolSpec spec, OpTurn turn)
    {
        if (placement is null)
        {
            return null;
        }

        if (placement.Tier() is not { } tier)
        {
            return Bad("placement names exactly one of "
                       + Names(Enum.GetValues<PlacementTier>()));
        }

        // Only an op that positions an element lets a model place by an exact tier. On any other
        // op the host picks the coordinates.
        if (turn.Author == OpAuthor.Model
            && OpTiers.IsExact(tier)
            && !OpIds.Positions(spec.Op.Id))
        {
            return Exact(
                $"placement by {OpSignature.TierName(tier)} is exact; a model-authored "
                + $"statement places a new element by auto and the host chooses its "
                + $"coordinates. Only a move takes coordinates");
        }

        // The tier is checked against the op before the coordinates, so an unsupported tier never
        // reaches the bounds check.
        return !spec.Op.PlacementTiers.Contains(tier)
            ? Unsupported(spec.Op.PlacementTiers.Count == 0
                ? $"{spec.Op.Id} takes no placement"
                : $"{spec.Op.Id} is placed by {Names(spec.Op.PlacementTiers)}, not by {OpSignature.TierName(tier)}")
            : CoordinatesFault(placement, tier, turn);
    }

    /// The coordinates themselves, independent of which tier named them — an
    /// exact point is on the sheet or it is an error, and an edit is refused
    /// rather than silently landing outside the drawing.
    private static OpFault? CoordinatesFault(Placement placement, PlacementTier tier, OpTurn turn)
    {
        // Non-exact tiers have no numbers to check here.
        if (!OpTiers.IsExact(tier))
        {
            return null;
        }

        bool sheetMm = tier == PlacementTier.Coordinates;
        double[]? point = sheetMm ? placement.SheetMm : placement.Normalized;
        // The point must have exactly two finite values. NaN or infinity would pass any range
        // comparison in the wrong way.
        if (point is not { Length: 2 } || !point.All(double.IsFinite))
        {
            return Bad(
                $"placement.{OpSignature.TierName(tier)} is [x, y]");
        }

        if (tier == PlacementTier.Normalized)
        {
            // A normalized point is already a fraction, so it is checked without needing the sheet
            // size.
            return OnTheSheet(point)
                ? null
                : OffSheet(tier, point, NormalizedSheet);
        }

        // Millimetre coordinates are turned into fractions of the sheet. For example, [210, 148.5]
        // on a 420×297 sheet becomes [0.5, 0.5], which is then checked the same way.
        double[]? sheet = KnownSheet(turn);
        return sheet is null
            ? Bad($"placement.{OpSignature.TierName(tier)} needs the sheet size, which "
                  + $"this turn does not know; send placement.{OpSignature.TierName(PlacementTier.Normalized)}")
            : OnTheSheet(placement.FractionOfSheet(sheet))
                ? null
                : OffSheet(tier, point, $"{Coordinates(new double[2])} to {Coordinates(sheet)} mm");
    }

    /// The sheet a statement is laid out on, as this turn knows it. A sheet
    /// with a non-positive dimension is no sheet, and is treated as unknown
    /// so a coordinate tier is asked for the size before it divides by it.
    private static double[]? KnownSheet(OpTurn turn)
    {
        double[]? sheet = turn.SheetExtentMm;
        // A missing, wrong-length or non-positive extent counts as unknown, so the division in
        // FractionOfSheet never runs on zero.
        return sheet is { Length: 2 } && sheet.All(side => side > 0) ? sheet : null;
    }

    /// Every axis of the fraction lies on the sheet.
    private static bool OnTheSheet(double[]? fraction)
        => fraction is not null && fraction.All(SheetGeometry.IsOnSheet);

    /// Off-sheet placements are rejected rather than clamped.
    private static OpFault OffSheet(PlacementTier tier, double[] point, string sheet)
        => new(
            "RC-OFF-SHEET",
            $"placement.{OpSignature.TierName(tier)} {Coordinates(point)} is off the sheet, which runs "
            + $"from {sheet}; nothing is clamped onto it");

    /// <summary>
    /// Invariant culture keeps the decimal point fixed in messages, and "0.###" trims to at most
    /// three decimals, for example 12.3456 becomes "12.346".
    /// </summary>
    private static string Coordinates(IEnumerable<double> point)
        => "[" + string.Join(
            CoordinateSeparator,
            point.Select(value => value.ToString(CoordinateFormat, CultureInfo.InvariantCulture)))
           + "]";

    /// Names nothing the tool does not declare, sends no role argument as a
    /// param, and lets a model-authored statement send nothing reserved for
    /// the host.
    private static OpFault? ParamsFault(JsonObject parameters, ToolSpec spec, OpTurn turn)
    {
        var declared = spec.ArgumentSchema.Select(argument => argument.Name)
            .ToHashSet(StringComparer.Ordinal);
        // "reason" counts as a role, so it can only be sent in the statement's reason field.
        var roles = spec.Op.RoleArguments().Append("reason").ToHashSet(StringComparer.Ordinal);
        foreach (var (name, _) in parameters)
        {
            // "mode" is let through here, and lowering drops it.
            if (name == "mode")
            {
                continue;
            }

            // Undeclared names are checked first, so a misspelled role name is reported as unknown
            // rather than as a role.
            if (!declared.Contains(name))
            {
                return Bad($"{spec.Op.Id} takes no param '{name}'");
            }

            if (roles.Contains(name))
            {
                return Bad($"'{name}' is not a param of {spec.Op.Id}; send it as {OpSignature.Role(spec, name)}");
            }

            // Only model-authored statements are barred from host arguments. Host-authored ones
            // may send them.
            if (turn.Author == OpAuthor.Model
                && spec.Op.HostArguments.Contains(name, StringComparer.Ordinal))
            {
                return Exact(
                    $"'{name}' is an exact coordinate or file only the host may send");
            }

        }

        return null;
    }

    /// Rejects an expectation kind the host does not know.
    private static OpFault? ExpectsFault(IReadOnlyList<OpExpectation> expects)
    {
        return expects.FirstOrDefault(
                   expectation => !OpExpectationKinds.All.Contains(
                       expectation.Kind, StringComparer.Ordinal)) is { } unknown
            ? Bad(
                $"expects kind '{unknown.Kind}' is not one of "
                + string.Join(CoordinateSeparator, OpExpectationKinds.All))
            : null;
    }

    private static string Names<TTier>(IEnumerable<TTier> tiers) where TTier : struct, Enum
        => string.Join(CoordinateSeparator,
            tiers.Select(OpSignature.TierName));

    private static OpFault Bad(string message) => new("RC-BAD-STATEMENT", message);

    private static OpFault Exact(string message) => new("RC-EXACT-TIER", message);

    private static OpFault Unsupported(string message)
        => new("RC-UNSUPPORTED-TIER", message);
}
