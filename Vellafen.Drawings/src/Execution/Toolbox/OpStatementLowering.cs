using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using System.Linq;
using System.Text.Json.Nodes;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// The producing half of <see cref="OpStatementShape"/>, which only judges
/// the shape of a statement and never builds one. Lowering turns an
/// already-accepted <see cref="OpStatement"/> into the one
/// <see cref="ProgramOp"/> save carries: every argument the tool needs is
/// written out in the tool's argument names, the id the step is known by
/// this turn, and <c>dependsOn</c> naming the step whose saved result it
/// acts on.
/// </summary>
internal static class OpStatementLowering
{
    /// <param name="id">The id this turn knows the step by, already chosen.</param>
    /// <param name="referenced">
    /// Whether a later step's <c>dependsOn</c> names this one — exactly when
    /// something this step does will be used again, which is the only thing
    /// a <c>creates</c> promise is for.
    /// </param>
    public static ProgramOp Lower(
        OpStatement statement, ToolSpec spec, string id, OpTurn turn, bool referenced)
    {
        // Params are cloned so lowering never edits the statement it was handed. "mode" is dropped
        // because the step carries its mode from the turn.
        var arguments = statement.Params.DeepClone().AsObject();
        arguments.Remove("mode");
        // Roles are bound after the params, so a role argument always overwrites any param of the
        // same name.
        BindTarget(arguments, statement, spec.Op);
        if (spec.Op.Operands is { } operands)
        {
            BindRefs(arguments, spec, operands, statement.Operands);
        }

        if (spec.Op.Attach is { } attach
            && statement.Leader?.Attach is { } onto)
        {
            // A leader's attach point goes through the same binding logic as operands, but uses
            // the op's attach binding as a single-element list.
            BindRefs(arguments, spec, attach, new[] { onto });
        }

        // Only a placement that converts to a sheet fraction is written. Tiers without a fraction,
        // or an unknown sheet, leave the argument unset so the host picks the position.
        if (spec.Op.PlacementArgument is { } role
            && statement.Placement?.FractionOfSheet(turn.SheetExtentMm) is { } at)
        {
            arguments[role] = new JsonArray(at[0], at[1]);
        }

        // Reason is written last, so it replaces any "reason" param. The shape check already
        // refuses "reason" as a param.
        arguments["reason"] = statement.Reason;

        return new ProgramOp
        {
            Id = id,
            Tool = spec.Name,
            Mode = turn.Mode,
            Arguments = arguments,
            DependsOn = [.. statement.TargetReference() is { } dependency ? [dependency] : (string[])[]],
            Creates = referenced ? ToolHandles.View(id) : null,
            Expects = [.. statement.Expects],
        };
    }

    private static void BindTarget(
        JsonObject arguments, OpStatement statement, OpContract op)
    {
        // No target on the op, or a blank one in the statement, means the target argument is left
        // unset rather than written empty.
        if (op.Target is null || string.IsNullOrWhiteSpace(statement.Target))
        {
            return;
        }

        // A target that refers to an earlier step is bound as that step's view handle. Otherwise
        // the statement's text goes through as written.
        arguments[op.Target.Argument] =
            statement.TargetReference() is { } dependency
                ? ToolHandles.View(dependency)
                : statement.Target;
    }

    /// <summary>
    /// Binds the entities a statement names to the argument its op resolves
    /// them through: to the operand's own semantic argument when the
    /// statement named a semantic ref, to its id argument otherwise, with
    /// the first id going to the lead argument when the binding has one.
    /// </summary>
    private static void BindRefs(
        JsonObject arguments, ToolSpec spec, OperandBinding binding,
        IReadOnlyList<EntityRef> refs)
    {
        // A semantic ref wins over any ids. The shape check allows it only alone, so at most one
        // is ever present.
        if (refs.Select(entity => entity.Semantic).OfType<SemanticRef>().FirstOrDefault()
            is { } semantic)
        {
            // A kind that maps to no argument binds nothing, and the ids are still not used in its
            // place.
            if (binding.Semantics[semantic.Kind] is { } argument)
            {
                arguments[argument] = semantic.Value;
            }

            return;
        }

        var ids = refs.Select(entity => entity.Id).OfType<string>().ToList();
        // With a lead argument, the first id goes to it and the rest go to the id argument. For
        // example, ["a","b","c"] gives lead="a" and ids ["b","c"].
        if (binding.LeadArgument is { } lead && ids.Count > 0)
        {
            arguments[lead] = ids[0];
            ids = ids.Skip(1).ToList();
        }

        if (ids.Count == 0)
        {
            return;
        }

        // A list argument takes every remaining id. A scalar argument takes only the first, and
        // the shape check refuses more than one unless there is a lead or a list.
        arguments[binding.IdArgument] = spec.IsList(binding.IdArgument)
            ? new JsonArray(ids.Select(value => JsonValue.Create(value, (JsonNodeOptions?)null)).ToArray())
            : ids[0];
    }
}
