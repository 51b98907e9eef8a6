/*
 * Decides whether a plan can run: it is executable exactly when the blocking list is empty, while
 * warnings ride along without affecting that. Each issue carries a code, severity and message, and
 * may point to a view and field.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

public sealed class DrawingPlanValidationReport
{
    [JsonPropertyName("isExecutable")] public bool IsExecutable => BlockingIssues.Count == 0;
    [JsonPropertyName("blockingIssues")] public List<PlanValidationIssue> BlockingIssues { get; init; } = new();
    [JsonPropertyName("warnings")] public List<PlanValidationIssue> Warnings { get; init; } = new();
}

public sealed class PlanValidationIssue
{
    [JsonPropertyName("code")] public string Code { get; init; } = "";
    /// <summary>
    /// Severity is only a label; which list an issue sits in is what decides IsExecutable.
    /// </summary>
    [JsonPropertyName("severity")] public string Severity { get; init; } = "warning";
    [JsonPropertyName("message")] public string Message { get; init; } = "";
    [JsonPropertyName("relatedViewId")] public string? RelatedViewId { get; init; }
    [JsonPropertyName("relatedField")] public string? RelatedField { get; init; }
}
