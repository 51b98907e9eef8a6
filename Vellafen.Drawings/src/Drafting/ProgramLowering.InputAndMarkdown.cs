using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Drafting;

/// <summary>
/// Everything the lowering needs that is not the drawing: the program, the model summary, the date on
/// the sheet block, the profile it drafts to, and the paths of the template and the model.
/// </summary>
public sealed record ProgramLoweringInput
{
    /// <summary>The program to lower — every op, in order.</summary>
    public required DrawingProgram Program { get; init; }

    /// <summary>The model the program references.</summary>
    public required ModelContextSummary Model { get; init; }

    /// <summary>The date on the sheet block; supplied rather than read, so the output is reproducible.</summary>
    public required DateTime Today { get; init; }

    /// <summary>The drafting profile the program is compiled against.</summary>
    public string DraftingStandard { get; init; } = "ASME";

    /// <summary>The drawing template. Null when unknown.</summary>
    public string? TemplatePath { get; init; }

    /// <summary>The model the program was generated from. Null when unknown.</summary>
    public string? ModelPath { get; init; }

    /// <summary>The source of the template. Null when unknown.</summary>
    public string? TemplateSource { get; init; }
}

/// <summary>
/// <c>drawing.program.md</c>'s body — the op list read top to bottom, grouped by phase, with each op's
/// <c>why</c>: the source and rule it obeys and its reason.
/// </summary>
public static class ProgramOpsMarkdown
{
    private const string ReasonArgument = "reason";
    private const string Indent = "    ";

    /// <summary>The op list for <paramref name="program"/>.</summary>
    public static string Render(DrawingProgram program)
    {
        ArgumentNullException.ThrowIfNull(program);

        StringBuilder sb = new();
        sb.AppendLine(
            $"{program.Model} — {program.SheetSize} at {ScaleSheetSolver.Ratio(program.Scale)}, {program.Projection} angle, {program.PartType.Type}");
        sb.AppendLine($"{program.Ops.Count} op(s): {Census(program.Ops)}");

        foreach (string phase in ProgramPhases.InOrder)
        {
            // Ops keep their program order within a phase; an op whose phase is not in
            // ProgramPhases.InOrder is never rendered, though it still counts in the total.
            List<ProgramOp> atPhase = program.Ops.Where(op => op.Phase == phase).ToList();
            // Phases with no ops are skipped entirely, so no empty headings appear.
            if (atPhase.Count == 0)
            {
                continue;
            }

            sb.AppendLine();
            sb.AppendLine(phase);
            foreach (ProgramOp op in atPhase)
            {
                Write(sb, op);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Phases are listed in their fixed order and only when non-empty, e.g. "layout 3, dimension
    /// 5"; an empty program reads "none".
    /// </summary>
    private static string Census(IReadOnlyList<ProgramOp> ops) => ops.Count == 0
        ? "none"
        : string.Join(", ", ProgramPhases.InOrder
            .Select(phase => (phase, count: ops.Count(op => op.Phase == phase)))
            .Where(entry => entry.count > 0)
            .Select(entry => $"{entry.phase} {entry.count}"));

    private static void Write(StringBuilder sb, ProgramOp op)
    {
        sb.AppendLine($"{Indent}{op.Id}  {op.Tool}{(op.Optional ? " (optional)" : "")}  {Arguments(op.Arguments)}");
        // Creates is printed only when present and non-empty; null and the empty string both omit
        // the line.
        if (op.Creates is { Length: > 0 } creates)
        {
            sb.AppendLine($"{Indent}{Indent}creates {creates}");
        }

        if (op.DependsOn.Count > 0)
        {
            sb.AppendLine($"{Indent}{Indent}after {string.Join(", ", op.DependsOn)}");
        }

        foreach (OpExpectation expectation in op.Expects)
        {
            sb.AppendLine($"{Indent}{Indent}expects {expectation.Describe()}");
        }

        // The rule id is appended only when it is non-empty, leaving just the source otherwise.
        sb.AppendLine($"{Indent}{Indent}why {op.Step.Source}{(op.Step.RuleId is { Length: > 0 } ruleId ? " " + ruleId : "")} — {Reason(op)}");
    }

    /// <summary>
    /// An op's own "reason" argument wins over the step's rationale; a JSON null or missing key
    /// falls back to the rationale, while a non-string value would throw from GetValue.
    /// </summary>
    private static string Reason(ProgramOp op) =>
        op.Arguments[ReasonArgument]?.GetValue<string>() ?? op.Step.Rationale;

    /// <summary>
    /// The reason is left out here because it is printed on the "why" line instead, so it never
    /// appears twice.
    /// </summary>
    private static string Arguments(JsonObject arguments) => string.Join(" ", arguments
        .Where(pair => pair.Key != ReasonArgument)
        .Select(pair => $"{pair.Key}={Value(pair.Value)}"));

    private static string Value(JsonNode? node) => node switch
    {
        null => "none",
        JsonArray array => "[" + string.Join(", ", array.Select(Value)) + "]",
        JsonValue value when value.TryGetValue<double>(out double number) => number.ToString("0.#####", CultureInfo.InvariantCulture),
        JsonValue value when value.TryGetValue<bool>(out bool flag) => flag ? "true" : "false",
        _ => node.ToString(),
    };
}
