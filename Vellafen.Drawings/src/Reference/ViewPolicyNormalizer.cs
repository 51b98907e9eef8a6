/*
 * Maps free-form view names to canonical roles and builds one ViewRoleRule per recognised role.
 * RoleOf trims, lower-cases and matches synonyms. Build runs every requested name through it, then
 * emits rules in a fixed order whatever the order or repetition of the request. It also adds a
 * flat pattern rule for sheet metal parts even when none was asked for.
 */
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Turns the view names a request lists into view role rules.
/// </summary>
public static class ViewPolicyNormalizer
{
    public const string Primary = "primary_view";
    public const string Projected = "projected_view";
    public const string Isometric = "isometric";
    public const string Section = "section";
    public const string Detail = "detail";
    public const string FlatPattern = "flat_pattern";
    public const string Auxiliary = "auxiliary";

    /// <summary>
    /// The role a view name stands for, or null when it names none.
    /// </summary>
    public static string? RoleOf(string? rawToken)
    {
        // A null token reads as empty and so matches nothing, while "Top", " top " and "TOP" all
        // give projected_view.
        return (rawToken ?? "").Trim().ToLowerInvariant() switch
        {
            "front" => Primary,
            "right" or "projected" or "left" or "back" or "rear" or "top" or "bottom" => Projected,
            Isometric or "iso" => Isometric,
            Section => Section,
            Detail => Detail,
            "flat" or FlatPattern => FlatPattern,
            Auxiliary or "aux" => Auxiliary,
            _ => null,
        };
    }

    /// <summary>
    /// One rule per requested role, in a fixed order; a flat pattern is required for
    /// sheet metal parts whether requested or not.
    /// </summary>
    public static List<ViewRoleRule> Build(string partType, IEnumerable<string>? rawViews, string? sectionWhen, double confidence)
    {
        // Unknown names are dropped and duplicates collapse: ["front", "left", "top", "foo"] gives
        // the set {primary_view, projected_view}.
        var roles = (rawViews ?? Enumerable.Empty<string>())
            .Select(RoleOf)
            .Where(role => role is not null)
            .Select(role => role!)
            .ToHashSet(StringComparer.Ordinal);
        var rules = new List<ViewRoleRule>();
        // Clamped to 0..1 and rounded to two places: 0.876 gives 0.88, 1.4 gives 1 and -0.2 gives
        // 0.
        var conf = Math.Round(Math.Max(0d, Math.Min(1d, confidence)), 2);
        var sheetMetal = DrawingPartTypes.Normalize(partType) == "sheet_metal";

        Add(Primary, true, null, "Fixed");
        Add(Projected, true, null, "Fixed");
        Add(Isometric, true, null, "Fixed");
        // A blank or whitespace-only sectionWhen falls back to the default condition.
        Add(Section, false, string.IsNullOrWhiteSpace(sectionWhen) ? "internal features require clarification" : sectionWhen, "Variable");
        Add(Detail, false, "a feature needs enlargement", "Variable");
        Add(Auxiliary, false, "an angled face needs a true-shape view", "Variable");

        // For sheet metal the rule is required with no condition; for any other part it appears
        // only when requested and stays optional.
        if (roles.Contains(FlatPattern) || sheetMetal)
        {
            rules.Add(new ViewRoleRule
            {
                Role = FlatPattern,
                Required = sheetMetal,
                OptionalWhen = sheetMetal ? null : "the part is formed sheet metal",
                Confidence = conf,
                Variability = "Fixed",
            });
        }

        return rules;

        // A local function over roles, rules and conf; it adds nothing for a role the request did
        // not name.
        void Add(string role, bool required, string? optionalWhen, string variability)
        {
            if (!roles.Contains(role)) return;
            rules.Add(new ViewRoleRule
            {
                Role = role,
                Required = required,
                OptionalWhen = optionalWhen,
                Confidence = conf,
                Variability = variability,
            });
        }
    }
}
