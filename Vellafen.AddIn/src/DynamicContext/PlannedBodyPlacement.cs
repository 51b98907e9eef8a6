using System.Text.Json;
using System.Text.Json.Nodes;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Cross-checks a mutation's body-placement diagnosis against the plan it is serving.
///
/// A skew that a step's committed extents already place is done as specified, so it
/// is dropped from the report; only what is left over is told to the model.
/// </summary>
internal static class PlannedBodyPlacement
{
    private const string WarningsField = "warnings";

    internal static string Reconcile(ActivePlanState? plan, string resultJson)
    {
        // A cheap text check skips parsing for results that carry no placement report.
        if (!resultJson.Contains("bodyPlacement", StringComparison.Ordinal)) return resultJson;

        try
        {
            // A report lacking either its engulfed or skew list is left untouched, including the
            // bodyPlacement field itself.
            if (JsonNode.Parse(resultJson) is not JsonObject result
                || result["bodyPlacement"] is not JsonObject report
                || JsonSerializer.Deserialize<BodyPlacementReport>(report, ReportJson) is not { } diagnosed
                || diagnosed.Engulfed == null || diagnosed.Skews == null)
                return resultJson;
            // The raw report is always removed once parsed; the model sees only the warning text.
            result.Remove("bodyPlacement");

            var committed = CommittedLayout(plan);
            var leftover = diagnosed with
            {
                Skews = diagnosed.Skews.Where(skew => !committed.Any(box => box.Places(skew))).ToList()
            };

            // When some skews were accounted for by the plan, the warning carrying the
            // original summary is replaced by the leftover's summary, or removed.
            if (leftover.Skews.Count != diagnosed.Skews.Count
                && result[WarningsField] is JsonArray warnings)
                Replace(result, warnings, diagnosed.Summary, leftover.Summary);

            return result.ToJsonString();
        }
        catch (JsonException)
        {
            return resultJson;
        }
    }

    /// <summary>
    /// Every extents box the plan's steps commit to.
    /// </summary>
    private static List<DeliverableBox> CommittedLayout(ActivePlanState? plan) =>
        (plan?.Steps ?? Array.Empty<PlanStep>())
        .SelectMany(step => DeliverableBox.In(step.Spec?.ExtentsMm))
        .ToList();

    private static void Replace(JsonObject result, JsonArray warnings, string? reported, string? unplanned)
    {
        for (var i = 0; i < warnings.Count; i++)
        {
            if (warnings[i] is not JsonValue value
                || !value.TryGetValue<string>(out var text)
                || !string.Equals(text, reported, StringComparison.Ordinal)) continue;

            // A null leftover summary means nothing is left to warn about, so the warning is
            // dropped.
            if (unplanned == null) warnings.RemoveAt(i);
            else warnings[i] = unplanned;
            // Only the first warning with the original summary text is replaced.
            break;
        }

        // An emptied list is removed rather than sent as an empty array.
        if (warnings.Count == 0) result.Remove(WarningsField);
    }

    private static readonly JsonSerializerOptions ReportJson = new(JsonSerializerDefaults.Web);
}
