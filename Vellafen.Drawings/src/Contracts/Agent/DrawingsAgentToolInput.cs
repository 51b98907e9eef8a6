using System.Text.Json;
using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Contracts.Agent;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>What one tool's input has to be: an object of that tool's shape, with no name repeated inside it.</summary>
public sealed record ToolInputRead<T>(T? Value, string? Fault) where T : class
{
    internal static ToolInputRead<T> Of(T value) => new(value, null);
    internal static ToolInputRead<T> Faulted(string fault) => new(null, fault);
}

/// <summary>
/// Reads each tool's input strictly. A name said twice anywhere in an input is refused by name, and every other
/// fault is stated so the reply can tell it.
/// </summary>
public static class DrawingsAgentToolInput
{
    private const string FaultSeparator = "; ";

    public static ToolInputRead<CadOpsArguments> Ops(string json)
    {
        ToolInputRead<CadOpsArguments> read = Deserialized<CadOpsArguments>(json, DrawingsAgentToolNames.Ops);
        CadOpsArguments? value = read.Value;
        if (value is null) return read;
        // An empty list is refused after deserializing, because the strict reader accepts [] for a
        // required list.
        if (value.Ops.Count == 0) return ToolInputRead<CadOpsArguments>.Faulted("name at least one op");
        // Empty and blank op ids are refused alike.
        return value.Ops.Any(string.IsNullOrWhiteSpace)
            ? ToolInputRead<CadOpsArguments>.Faulted("an op id is blank; name each op as the op index lists it")
            : read;
    }

    /// <summary>A blank group is refused: leaving the group out is how the most recent one is undone.</summary>
    public static ToolInputRead<CadUndoArguments> Undo(string json)
    {
        ToolInputRead<CadUndoArguments> read = Deserialized<CadUndoArguments>(json, DrawingsAgentToolNames.Undo);
        // Only a present but blank group is refused. An absent group passes as null.
        if (read.Value is { Group: { } group } && string.IsNullOrWhiteSpace(group))
            return ToolInputRead<CadUndoArguments>.Faulted("group is empty; leave it out to undo the most recent group");
        return read;
    }

    /// <summary>
    /// The statements a <c>cad_run</c> input carries, in order. The input must be an object holding only a non-empty
    /// statements array; each statement is read by its own reader, and every statement's fault is reported by index.
    /// </summary>
    public static ToolInputRead<IReadOnlyList<OpStatement>> Run(string json)
    {
        // The contract text begins every fault below, so the reply always restates the expected
        // shape.
        const string contract = $"{DrawingsAgentToolNames.Run} takes {{\"{CadRunArguments.StatementsField}\": [statement, ...]}}";
        using JsonDocument? document = Parsed(json);
        JsonElement? root = document?.RootElement;
        // A parse failure leaves root null, and an array or a scalar root is refused in the same
        // way.
        if (root is not { ValueKind: JsonValueKind.Object } arguments) return ToolInputRead<IReadOnlyList<OpStatement>>.Faulted(contract);
        // A name said twice is refused before any statement is read.
        string? twice = ProgramJson.NamedTwice(arguments);
        if (twice is not null) return ToolInputRead<IReadOnlyList<OpStatement>>.Faulted(
            $"{contract}; it names '{twice}' twice");
        // Any field other than the statements array is refused by name.
        string? unknown = arguments.EnumerateObject().Select(static field => field.Name)
                                    .FirstOrDefault(static field => !string.Equals(field, CadRunArguments.StatementsField, StringComparison.OrdinalIgnoreCase));
        if (unknown is not null) return ToolInputRead<IReadOnlyList<OpStatement>>.Faulted(
            $"{contract}; '{unknown}' is not part of it");
        // After the checks above, the object holds at most one field, the statements field, so the
        // first value is that array. An empty object yields a default element, whose kind is
        // Undefined, and is refused next.
        JsonElement statements = arguments.EnumerateObject().Select(static field => field.Value).FirstOrDefault();
        if (statements.ValueKind != JsonValueKind.Array || statements.GetArrayLength() == 0)
            return ToolInputRead<IReadOnlyList<OpStatement>>.Faulted($"{contract} with at least one statement");
        List<OpStatementRead> reads = statements.EnumerateArray()
            .Select(static item => OpStatementJson.Read(item.GetRawText()))
            .ToList();
        // Every statement is read before any fault is reported, so one reply lists all faulty
        // indexes, for example "statements[0]: …; statements[2]: …".
        List<string> held = reads.Select(static (read, index) => read.Fault is { } fault
            ? $"{CadRunArguments.StatementsField}[{index}]: {fault}"
            : null)
            .OfType<string>().ToList();
        return held.Count > 0
            ? ToolInputRead<IReadOnlyList<OpStatement>>.Faulted(String.Join(FaultSeparator, held))
            : ToolInputRead<IReadOnlyList<OpStatement>>.Of(reads.Select(static read => read.Statement).OfType<OpStatement>().ToList());
    }

    private static JsonDocument? Parsed(string json)
    {
        // Null input is parsed as an empty string and fails as invalid JSON, so callers get null
        // and never an exception.
        try { return JsonDocument.Parse(json ?? ""); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Read the input as the tool's own shape: repeating any name refuses it whatever the values say; otherwise it is
    /// deserialized under the strict reader.
    /// </summary>
    private static ToolInputRead<T> Deserialized<T>(string json, string tool) where T : class
    {
        using JsonDocument? document = Parsed(json);
        if (document is null) return ToolInputRead<T>.Faulted($"the {tool} input is not JSON");
        // The check for repeated names runs before deserializing, so a repeated key is refused by
        // name rather than having its last value silently win.
        NameReadTwice? twice = ProgramJson.NamedTwiceWithin(document.RootElement, "");
        if (twice is not null) return ToolInputRead<T>.Faulted(twice.Fault($"the {tool} input"));
        // A literal JSON null deserializes to null rather than throwing, so it gets its own fault.
        try { return JsonSerializer.Deserialize<T>(document.RootElement, ProgramJson.Strict) is { } value ? ToolInputRead<T>.Of(value) : ToolInputRead<T>.Faulted($"the {tool} input is JSON null, not an object"); }
        catch (JsonException read) { return ToolInputRead<T>.Faulted($"the {tool} input does not read as its shape: {read.Message}"); }
    }
}
