using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// What depends on the feature a guarded delete names, as the host read it before the call was
/// judged: the dependents it found, or why they could not be read.
/// </summary>
internal sealed record UndoTargetDependents(string Target, IReadOnlyList<string> Dependents, string? WhyUnread = null)
{
    /// <summary>Whether this read was taken for <paramref name="target"/>.</summary>
    internal bool IsOf(string target) => string.Equals(Target, target, StringComparison.OrdinalIgnoreCase);

    /// <summary>The dependents a <c>get_dependencies</c> result names, or why the result names none.</summary>
    internal static UndoTargetDependents Read(string target, string? resultJson)
    {
        if (resultJson is null)
            return Unread(target, "the dependency read did not answer in time");
        try
        {
            using var document = JsonDocument.Parse(resultJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return Unread(target, "the dependency read returned no object");
            if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String)
                return Unread(target, error.GetString() ?? "the dependency read failed");
            if (!root.TryGetProperty("dependents", out var rows) || rows.ValueKind != JsonValueKind.Array)
                return Unread(target, "the dependency read listed no dependents");

            var names = rows.EnumerateArray()
                .Select(row => row.ValueKind == JsonValueKind.Object && row.TryGetProperty("name", out var name)
                    && name.ValueKind == JsonValueKind.String ? name.GetString() : null)
                .OfType<string>()
                .Where(name => !string.IsNullOrWhiteSpace(name) && !string.Equals(name, target, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return new UndoTargetDependents(target, names);
        }
        catch (JsonException ex)
        {
            return Unread(target, "the dependency read was not JSON (" + ex.Message + ")");
        }
    }

    private static UndoTargetDependents Unread(string target, string why) => new(target, Array.Empty<string>(), why);
}

/// <summary>
/// Reads, before the gate judges a guarded delete by name, what depends on its target, and leaves
/// the reading on the gate state where the undo guard looks for it.
/// </summary>
internal sealed class UndoTargetDependencyRead
{
    private const string DependenciesProbe = "get_dependencies";
    private readonly HostVerificationProbePair _probes;

    internal UndoTargetDependencyRead(HostVerificationProbePair probes) =>
        _probes = probes ?? throw new ArgumentNullException(nameof(probes));

    internal async Task ReadBeforeTheGateAsync(ToolDispatchScope scope, ToolCallState call)
    {
        var target = ToolBlockPolicy.UndoTargetToRead(scope.Ctx, call.Name, call.Input!, scope.ReadOnlyMode);
        if (target is null)
            return;

        string? result;
        try
        {
            var input = new Dictionary<string, object> { ["featureName"] = target };
            result = await _probes.ReadAsync(DependenciesProbe, input, scope.Session, scope.Ctx, scope.Step,
                scope.Phase, scope.CancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Logger.Warn(scope.Say($"reading what depends on '{target}' failed: {ex.Message}"));
            scope.Ctx.Gate.UndoTargetDependents = new UndoTargetDependents(target, Array.Empty<string>(), ex.Message);
            return;
        }

        var read = UndoTargetDependents.Read(target, result);
        scope.Ctx.Gate.UndoTargetDependents = read;
        Logger.Info(scope.Say(read.WhyUnread is { } why
            ? $"what depends on '{target}' could not be read: {why}"
            : $"'{target}' has {read.Dependents.Count} dependent(s) before {call.Name}"));
    }
}
