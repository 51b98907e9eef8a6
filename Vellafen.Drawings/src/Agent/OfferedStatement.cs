using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Agent;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution.Toolbox;

namespace Vellafen.Drawings.Agent;

/// <summary>
/// The schema the model's answer is validated against: the statement schema DrawingsAgentToolSchemas
/// declares, narrowed to what the request offers. Which operation, target, operands, leader and
/// placement are allowed follows from the offered operations, and the params branch is narrowed to
/// the params shapes those operations take. A field nothing offered is removed from the schema.
/// </summary>
public static class OfferedStatement
{
    /// <param name="offer">What this request's planners are handed, from which DrawingsAgentToolSchemas.Statement() was built.</param>
    public static JsonObject Schema(DrawingsAgentOffer offer)
    {
        ArgumentNullException.ThrowIfNull(offer);

        // Built fresh on each call, so narrowing it by removing fields and replacing enums never
        // reaches another request's schema.
        var schema = DrawingsAgentToolSchemas.Statement();
        var op = Fields(schema, nameof(OpStatement));
        var ops = offer.Ops.Select(static spec => spec.Op).ToList();

        // The op enum lists every offered operation in offer order; an offer with no operations
        // leaves an empty enum that no answer can satisfy.
        Field(op, "op")["enum"] = JsonTokens.Array(ops.Select(static op => op.Id));

        var shape = Field(op, "params");
        // The params field becomes a plain anyOf of the offered shapes, so its declared type is
        // dropped.
        shape.Remove("type");
        // Each branch is deep-cloned before its description is added, so the shapes Params returns
        // are left as they were.
        shape["anyOf"] = new JsonArray(Params(offer).Select(static branch => (JsonNode)Described(branch)).ToArray());

        // Style is always removed, whatever the offer holds.
        op.Remove("style");
        KeptWhen(op, "target", ops.Any(static op => op.Target != null));
        Entities(op, "operands", ops.Select(static op => op.Operands),
            static items => Items(items));
        Entities(op, "leader", ops.Select(static op => op.Attach),
            static leader => Attached(leader));
        // Placements are de-duplicated before narrowing; if no operation authors one, the
        // placement field is removed entirely.
        Placements(op, ops.SelectMany(OpSignature.AuthoredPlacements).Distinct().ToList());

        return schema;
    }

    /// <summary>
    /// The params the request's operations are offered, one branch per distinct shape, each naming
    /// the operations that share that shape.
    /// </summary>
    public static IReadOnlyList<OfferedParams> Params(DrawingsAgentOffer offer)
    {
        ArgumentNullException.ThrowIfNull(offer);

        // Kept as a list rather than a dictionary because shapes are grouped by deep JSON
        // equality, not by reference.
        var branches = new List<(List<string> Ops, JsonObject Shape)>();

        foreach (var spec in offer.Ops)
        {
            var shape = ParamsOf(spec);
            // A default tuple has null Ops, so a null result means no earlier branch has this
            // shape.
            var sharing = branches.FirstOrDefault(branch => JsonNode.DeepEquals(branch.Shape, shape)).Ops;

            if (sharing != null)
            {
                sharing.Add(spec.Op.Id);
                continue;
            }

            // Branches keep the order of first appearance, and each one lists its operations in
            // offer order; for example ops a, b, c where a and c share a shape give [a, c] and
            // [b].
            branches.Add(([spec.Op.Id], shape));
        }

        return branches.Select(static branch => new OfferedParams(branch.Ops, branch.Shape)).ToList();
    }

    private static JsonObject ParamsOf(ToolSpec spec)
    {
        // Ordinal matching, so argument names have to match the model params exactly, case
        // included.
        var names = OpSignature.ModelParams(spec).ToHashSet(StringComparer.Ordinal);

        // Required names are filtered by the same set, so a shape never requires a field it does
        // not declare.
        return ToolArgumentJson.Object(
            spec.ArgumentSchema.Where(argument => names.Contains(argument.Name)).ToList(),
            spec.ArgumentContract.Required.Where(names.Contains).ToList());
    }

    private static JsonObject Described(OfferedParams branch)
    {
        var shape = branch.Shape.DeepClone().AsObject();
        shape["description"] = "The params of " + ModelFacingList.Of(branch.Ops) + ".";

        return shape;
    }

    /// <summary>
    /// The entity field the operations address, kept only when some operation offers one, and
    /// narrowed to the offered tiers and semantic kinds.
    /// </summary>
    private static void Entities(JsonObject fields, string field, IEnumerable<OperandBinding> bindings,
        Func<JsonObject, JsonObject> entity)
    {
        // Drops null bindings, which stand for operations that do not take this field.
        var offered = bindings.OfType<OperandBinding>().ToList();

        if (!KeptWhen(fields, field, offered.Count > 0))
            return;

        var schema = entity(Field(fields, field));

        // Only the tiers some offered binding uses stay; the rest are removed from the entity's
        // properties.
        KeepOnly(schema, offered.SelectMany(static binding => binding.Tiers()).Distinct().Select(OpSignature.TierName));

        // When the semantic tier was removed above, or was never declared, there are no kinds to
        // narrow.
        if (Fields(schema, nameof(EntityRef))[OpSignature.TierName(OperandTier.Semantic)] is not JsonObject semantic)
            return;

        // Only the semantic kinds some offered binding accepts are allowed.
        var kinds = SemanticRefKinds.All.Where(kind => offered.Any(binding => binding.Semantics.ContainsKey(kind))).ToList();
        Field(Fields(semantic, nameof(SemanticRef)), "kind")["enum"] = JsonTokens.Array(kinds);
        // Value is kept only when at least one allowed kind is valued.
        KeptWhen(Fields(semantic, nameof(SemanticRef)), "value", kinds.Intersect(SemanticRefKinds.Valued, StringComparer.Ordinal).Any());
    }

    /// <summary>
    /// Operands is narrowed through its item shape, which must be declared.
    /// </summary>
    private static JsonObject Items(JsonObject list) => list["items"] as JsonObject
        ?? throw new InvalidOperationException("operands declares no item shape to offer");

    private static JsonObject Attached(JsonObject leader)
    {
        // Leader keeps only attach, and that is the field narrowed further.
        KeepOnly(leader, ["attach"]);

        return Field(Fields(leader, nameof(OpLeader)), "attach");
    }

    private static void Placements(JsonObject fields, IReadOnlyList<PlacementTier> tiers)
    {
        if (!KeptWhen(fields, "placement", tiers.Count > 0))
            return;

        KeepOnly(Field(fields, "placement"), tiers.Select(OpSignature.TierName));
    }

    private static bool KeptWhen(JsonObject fields, string field, bool offered)
    {
        // Removing a field that is absent does nothing, so calling this twice is harmless.
        if (!offered)
            fields.Remove(field);

        return offered;
    }

    private static void KeepOnly(JsonObject shape, IEnumerable<string> names)
    {
        // The node path only names the schema in the drift error message.
        var properties = Fields(shape, shape.GetPath());
        var kept = names.ToHashSet(StringComparer.Ordinal);

        // Keys are copied into a list first, because removing from properties while enumerating it
        // would throw.
        foreach (var field in properties.Select(static field => field.Key).Where(name => !kept.Contains(name)).ToList())
            properties.Remove(field);
    }

    /// <summary>
    /// Every schema this narrows declares properties, and an absent one says the generator's shape has
    /// drifted from the request's - raised where the drift is, not as a NullReferenceException for a
    /// field the request never named.
    /// </summary>
    private static JsonObject Fields(JsonObject shape, string named) =>
        shape["properties"] as JsonObject ?? throw new InvalidOperationException("the " + named + " schema declares no properties to offer");

    /// <summary>The same, for a closed schema's field: every field this narrows is one the statement schema declares, and an absent one is the drift.</summary>
    private static JsonObject Field(JsonObject fields, string field) => fields[field] as JsonObject
        ?? throw new InvalidOperationException("the statement schema declares no " + field + " to offer");
}
