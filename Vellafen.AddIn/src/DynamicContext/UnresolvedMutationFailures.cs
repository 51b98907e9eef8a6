using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Model-changing calls that failed and whose target no later call has delivered: each failure is
/// kept until a successful call of the same tool on the same target (or any success naming that
/// target) settles it, so the turn's answer can say what was asked for and never built.
/// </summary>
public sealed class UnresolvedMutationFailures
{
    // The input and result keys a model-changing call names its target under.
    private static readonly string[] TargetKeys = { "featureName", "name", "targetFeature", "feature", "componentName", "newName" };

    private readonly List<(string ToolName, string? Target)> _failures = new();

    /// <summary>How many failures are still unresolved.</summary>
    public int Count => _failures.Count;

    /// <summary>The targets the unresolved failures named, once each.</summary>
    public IReadOnlyList<string> TargetsStillMissing => _failures
        .Select(failure => failure.Target)
        .OfType<string>()
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>The tools whose unresolved failures named no target.</summary>
    public IReadOnlyList<string> ToolsThatFailedWithoutATarget => _failures
        .Where(failure => failure.Target is null)
        .Select(failure => failure.ToolName)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>Records one failed model-changing call.</summary>
    public void RecordFailedCall(string toolName, JsonElement root, IReadOnlyDictionary<string, object>? input)
    {
        var target = TargetOf(root, input);
        var known = _failures.Any(failure =>
            string.Equals(failure.ToolName, toolName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(failure.Target, target, StringComparison.OrdinalIgnoreCase));
        if (!known)
            _failures.Add((toolName, target));
    }

    /// <summary>
    /// A call that landed settles the failures it delivers: the same tool on the same target (or,
    /// when the failure named none, the same tool), and any failure whose target it names.
    /// </summary>
    public void SettleWith(string toolName, JsonElement root, IReadOnlyDictionary<string, object>? input)
    {
        var target = TargetOf(root, input);
        _failures.RemoveAll(failure =>
            (string.Equals(failure.ToolName, toolName, StringComparison.OrdinalIgnoreCase)
             && (failure.Target is null || string.Equals(failure.Target, target, StringComparison.OrdinalIgnoreCase)))
            || (target is not null && string.Equals(failure.Target, target, StringComparison.OrdinalIgnoreCase)));
    }

    private static string? TargetOf(JsonElement root, IReadOnlyDictionary<string, object>? input)
    {
        if (input is not null)
            foreach (var key in TargetKeys)
                if (input.TryGetValue(key, out var value) && Text(value) is { } named)
                    return named;
        if (root.ValueKind == JsonValueKind.Object)
            foreach (var key in TargetKeys)
                if (root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
                    && value.GetString() is { } named && !string.IsNullOrWhiteSpace(named))
                    return named.Trim();
        return null;
    }

    private static string? Text(object? value) => value switch
    {
        string text when !string.IsNullOrWhiteSpace(text) => text.Trim(),
        JsonElement { ValueKind: JsonValueKind.String } element when !string.IsNullOrWhiteSpace(element.GetString()) => element.GetString()!.Trim(),
        _ => null,
    };
}
