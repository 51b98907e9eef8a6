using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Contracts.Agent;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

/// <summary>
/// The schemas the Agent is sent about each tool, built from the same types the assistant reads the inputs with.
/// There is no hand-written schema: every enumerated word comes off the list registered for its member
/// (<see cref="Vocabularies"/>), and every description off the member's <see cref="DescriptionAttribute"/>.
/// </summary>
public static class DrawingsAgentToolSchemas
{
    public static JsonObject Query() => Exported(typeof(QueryRequest));

    public static JsonObject Ops() => Exported(typeof(CadOpsArguments));

    public static JsonObject Undo() => Exported(typeof(CadUndoArguments));

    /// <summary>The schema of one statement.</summary>
    public static JsonObject Statement() => Exported(typeof(OpStatement));

    /// <summary>
    /// The schema of <c>cad_run</c>'s input: one object holding a <c>statements</c> array, each item a copy of the given
    /// <paramref name="statement"/> schema, so the statement's shape is stated in one place only.
    /// </summary>
    public static JsonObject Run(JsonObject statement)
    {
        // The statement schema is cloned and not attached, so one node can be passed to several
        // Run schemas without being reparented.
        ArgumentNullException.ThrowIfNull(statement);
        JsonObject arguments = Exported(typeof(CadRunArguments));
        // This throws if the CadRunArguments schema ever stops exposing the statements field as an
        // object property.
        if (arguments["properties"]?[CadRunArguments.StatementsField] is not JsonObject property)
            throw new InvalidOperationException($"the {DrawingsAgentToolNames.Run} schema has no {CadRunArguments.StatementsField} to hold the statement");
        property["items"] = statement.DeepClone();
        return arguments;
    }

    /// <summary>
    /// The enumerated words of each registered member, keyed by the member's declaring type and name. A member that is
    /// not registered here gets no enumeration.
    /// </summary>
    private static readonly IReadOnlyDictionary<(Type Shape, string Member), IReadOnlyList<string>> Vocabularies
        = new Dictionary<(Type, string), IReadOnlyList<string>>
        {
            [(typeof(QueryRequest), nameof(QueryRequest.Topic))] = QueryTopics.All,
            [(typeof(OpSource), nameof(OpSource.Kind))] = OpSourceKinds.All,
            [(typeof(SemanticRef), nameof(SemanticRef.Kind))] = SemanticRefKinds.All,
            [(typeof(OpExpectation), nameof(OpExpectation.Kind))] = OpExpectationKinds.All,
        };

    /// <summary>
    /// The strict options are the same ones the input reader uses, so the schema names and shapes
    /// match what is accepted.
    /// </summary>
    private static JsonObject Exported(Type shape) =>
        InlinedSchemaRefs.Of(JsonSchemaExporter.GetJsonSchemaAsNode(
            ProgramJson.Strict, shape, new JsonSchemaExporterOptions
            {
                TreatNullObliviousAsNonNullable = true,
                // Descriptions and enumerations are written onto each member's node.
                TransformSchemaNode = Transformed,
            }));

    private static JsonNode Transformed(JsonSchemaExporterContext context, JsonNode node)
    {
        // Nodes that are not members, such as the root or array items, or that are not objects,
        // such as a boolean schema, pass through unchanged.
        if (context.PropertyInfo?.AttributeProvider is not MemberInfo member || node is not JsonObject) return node;
        // The member's own description, where it carries one.
        if (member.GetCustomAttribute<DescriptionAttribute>() is { } writing && node is JsonObject directed) directed["description"] = writing.Description;
        // The enumeration registered for the member, if any.
        if (member.DeclaringType is Type declaringType && Vocabularies.TryGetValue((declaringType, member.Name), out IReadOnlyList<string>? names) && node is JsonObject closed) closed["enum"] = JsonTokens.Array(names);
        return node;
    }
}
