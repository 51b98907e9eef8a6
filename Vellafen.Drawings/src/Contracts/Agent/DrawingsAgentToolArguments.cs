/*
 * Tool argument shapes whose JSON names and descriptions feed both the strict input reader and the
 * exported Agent schemas.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Contracts.Agent;

using System.Collections.Generic;

/// <summary>The input of <c>cad_ops</c>.</summary>
public sealed class CadOpsArguments
{
    /// <summary>
    /// A missing ops field fails deserialization; an empty list or blank ids are refused
    /// afterwards.
    /// </summary>
    [JsonPropertyName("ops")]
    [JsonRequired]
    [Description("Op ids as the op index lists them.")]
    public List<string> Ops { get; set; } = new();
}

/// <summary>The input of <c>cad_run</c>.</summary>
public sealed class CadRunArguments
{
    /// <summary>
    /// The run reader and the schema builder look the array up by this name.
    /// </summary>
    public const string StatementsField = "statements";

    [JsonPropertyName(StatementsField)]
    [JsonRequired]
    [Description("Every statement the request needs, in the order they run. They run as one group the user can undo.")]
    public List<OpStatement> Statements { get; set; } = new();
}

/// <summary>The input of <c>cad_undo</c>.</summary>
public sealed class CadUndoArguments
{
    /// <summary>
    /// Leaving it out undoes the most recent group; a blank value is refused.
    /// </summary>
    [JsonPropertyName("group")]
    [Description("The group a cad_run answer named. Leave it out to undo the most recent group.")]
    public string? Group { get; set; }
}
