using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Learning;

/// <summary>
/// Mines drawing standards from a collection of DDMs and proposes rules for human review.
/// </summary>
public sealed partial class RuleMiner
{
    /// <summary>
    /// Compares each view's scale with the scale of its sheet (<see cref="DdmView.ScaleDecimal"/>
    /// against the sheet's own <see cref="DdmSheet.ScaleNumerator"/> and
    /// <see cref="DdmSheet.ScaleDenominator"/>), not with the scale of another view. Detail views,
    /// views with no role and views whose sheet scale is unknown are left out.
    /// </summary>
    void ViewScaleRules(StandardRuleSet set, string scope, List<MinedReference> refs)
    {
        // Each entry keeps its record so the rule can cite the distinct drawings behind it; one
        // drawing may add several views.
        var entries = refs
            .SelectMany(r => r.Ddm.Views
                .Where(view => view.Type != "detail")
                .Select(view => (r.Record, Role: ViewRole(view, r.Ddm), OfSheetScale: ScaleOfSheet(view, r.Ddm))))
            .Where(entry => entry.Role is { Length: > 0 } && entry.OfSheetScale is > 0)
            .ToList();

        if (entries.Count == 0) return;

        // Roles are grouped and sorted ordinally so the evidence array and the summary list come
        // out in a stable order.
        var roles = entries
            .GroupBy(entry => entry.Role, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => (JsonNode)new JsonObject
            {
                ["role"] = group.Key,
                ["ofSheetScale"] = MedianAndRange(
                    group.Select(entry => entry.OfSheetScale!.Value), 6),
                ["atSheetScale"] = group.Count(entry => Math.Abs(entry.OfSheetScale!.Value - 1) < RatioIsTheSheets),
                ["seen"] = group.Count()
            })
            .ToArray();

        // Despite its name, this counts the views that are off the sheet scale, the same tolerance
        // test as the per-role count inverted, so zero means every view matched.
        var atSheetScale = entries.Count(entry => Math.Abs(entry.OfSheetScale!.Value - 1) >= RatioIsTheSheets);
        set.Rules.Add(Observed(
            "learn.views.scale", scope,
            atSheetScale == 0
                ? $"{Cap(scope)} drawings draw every view at the sheet scale."
                : $"{atSheetScale} of {entries.Count} views are drawn at their own scale rather than the sheet's " +
                  $"({string.Join(", ", roles.OfType<JsonObject>().Select(role => $"{role["role"]} x{Median(role)}"))}).",
            new JsonArray(roles),
            entries.Select(entry => entry.Record).Distinct(), entries.Select(entry => entry.Record).Distinct().Count(), refs.Count,
            "the scale each view is drawn at, against the scale of its sheet"));
    }

    /// <summary>
    /// Reads the median back out of the evidence JSON; "?" stands in when the shape holds no
    /// median.
    /// </summary>
    static string Median(JsonObject role) => role["ofSheetScale"]?["median"]?.ToJsonString() ?? "?";

    static double? ScaleOfSheet(DdmView view, DrawingDocumentModel ddm)
    {
        if (view.ScaleDecimal is not > 0) return null;
        var sheet = ddm.Sheets.FirstOrDefault(s => s.Id == view.Sheet);
        if (sheet?.ScaleNumerator is not { } numerator || sheet.ScaleDenominator is not { } denominator)
            return null;
        // Gives the view's scale as a multiple of the sheet's, so 1 means drawn at the sheet
        // scale. For example, a view at 0.5 on a 1:4 sheet (0.25) gives 2. A missing sheet, a
        // missing or non-positive numerator or denominator, or a non-positive view scale gives
        // null, and the caller drops the view.
        return numerator <= 0 || denominator <= 0 ? null : Math.Round(view.ScaleDecimal.Value / (numerator / denominator), 6);
    }

    internal static List<string> ViewSetKey(DrawingDocumentModel ddm)
        => DdmViewRoles.ViewSetKey(ddm);

    internal static string ViewRole(DdmView view, DrawingDocumentModel ddm)
        => DdmViewRoles.RoleOf(view, ddm);

    /// <summary>
    /// Mines note rules scope by scope, each over that scope's references only;
    /// <see cref="NoteRulesInScope"/> lays the rules.
    /// </summary>
    void NoteRules(StandardRuleSet set, List<MinedReference> allRefs)
    {
        // Each scope sees only its own references, so counts and thresholds never mix groups.
        foreach (var scope in Scopes(allRefs))
            NoteRulesInScope(set, scope, allRefs.Where(r => r.Scope == scope).ToList());
    }
}
