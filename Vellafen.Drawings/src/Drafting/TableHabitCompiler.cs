/*
 * Turns two learned rule bodies, fetched by key through the caller's lookup, into one table habit,
 * or null when neither yields anything. Compile reads the list body for table types and per-type
 * corner anchors. It reads the bill-of-materials body through Bom, which needs a recognized BOM
 * type before it fills columns, numbering and balloon views. Describe renders a compiled habit as
 * one line of words. The helpers only read JSON and drop entries that lack the text they require.
 */
using System.Text.Json.Nodes;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Drafting;

/// <summary>
/// Compiles the learned table rules into a <see cref="TableHabit"/>: tables on a reference view,
/// and the bill-of-materials type with columns, numbering and anchor. Only the overlay's named
/// bodies compile; nothing here guesses. The learned bodies the logic reads:
/// <code>
///   learn.tables     [ { "type", "anchorRelativeTo": { "corner", "offsetMm" } } ]
///   learn.tables.bom { "bomType", "numbering", "detailedCutList", "columns",
///                      "balloonViews", "anchorRelativeTo", "offsetMm" }
/// </code>
/// </summary>
public static class TableHabitCompiler
{
    public static TableHabit? Compile(Func<string, StandardRule?> learned)
    {
        ArgumentNullException.ThrowIfNull(learned);

        var tables = learned("learn.tables");
        var bom = learned("learn.tables.bom");

        // Types are read only when the tables body is a JSON array; a missing rule or any other
        // shape leaves types null rather than empty, which the check below depends on.
        List<string>? types = tables?.Value is JsonArray listed ? Types(listed) : null;
        BomHabit? bomHabit = Bom(bom);

        // A set with neither compiles to nothing, so the built-in library's tables build.
        if (types is null && bomHabit is null)
        {
            return null;
        }

        // RuleId prefers the tables rule's id and falls back to the bill-of-materials rule's.
        // Anchors come from the same array as the types, so a type can be listed without an
        // anchor.
        return new()
        {
            RuleId = tables?.Id ?? bom?.Id,
            Types = types ?? [],
            Anchors = tables?.Value is JsonArray listedAnchors ? Anchors(listedAnchors) : [],
            Bom = bomHabit
        };
    }

    /// <summary>The tables the habit pins, in words.</summary>
    public static string Describe(TableHabit habit)
    {
        ArgumentNullException.ThrowIfNull(habit);

        string tables = "tables the references carry: "
            + (habit.Types.Count == 0 ? "none" : string.Join(", ", habit.Types));
        return tables + (habit.Bom is { } bom ? "; bill of materials " + bom.Describe() : "");
    }

    /// <summary>
    /// Non-object entries and entries without type text are skipped; case-insensitive duplicates
    /// keep the first spelling, so "Revision" then "revision" gives just "Revision".
    /// </summary>
    private static List<string> Types(JsonArray listed) => listed.OfType<JsonObject>()
        .Select(entry => RuleValue.Text(entry["type"]))
        .Where(type => type is not null)
        .Select(type => type!)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    private static Dictionary<string, SheetCornerHabit> Anchors(JsonArray listed)
    {
        Dictionary<string, SheetCornerHabit> anchors = new(StringComparer.OrdinalIgnoreCase);
        foreach (JsonObject entry in listed.OfType<JsonObject>())
        {
            string? type = RuleValue.Text(entry["type"]);
            JsonObject? anchored = entry["anchorRelativeTo"] as JsonObject;
            // A null type compares as false here, so entries with a missing or empty type, or no
            // anchor object, are skipped.
            if (type?.Length > 0 && anchored is not null)
            {
                string? corner = RuleValue.Text(anchored["corner"]);
                if (corner?.Length > 0)
                {
                    // Assigning through the indexer lets a later entry for the same type, in any
                    // letter case, replace the earlier anchor instead of throwing.
                    anchors[type] = new()
                    {
                        Corner = corner,
                        OffsetMm = RuleValue.Pair(anchored["offsetMm"])
                    };
                }
            }
        }

        return anchors;
    }

    private static BomHabit? Bom(StandardRule? rule)
    {
        if (rule?.Value is not JsonObject body)
        {
            return null;
        }

        string? named = RuleValue.Text(body["bomType"]);
        // The stored name is the tool's own entry that matches, not the learned spelling; a
        // missing or unmatched name drops the whole bill of materials.
        string? bomType = DrawingEditToolNames.BomTypes.FirstOrDefault(kind => BomKinds.Is(named, kind));
        if (bomType is null)
        {
            return null;
        }

        // An absent detailedCutList counts as false. The corner is read from anchorRelativeTo, but
        // the offset is read from the body's own offsetMm.
        return new()
        {
            BomType = bomType,
            Numbering = BomNumberingKinds.Canonical(RuleValue.Text(body["numbering"])),
            DetailedCutList = RuleValue.Flag(body["detailedCutList"]) ?? false,
            Columns = Columns(body["columns"]),
            BalloonViews = BalloonViews(body["balloonViews"]),
            AnchorCorner = RuleValue.Text((body["anchorRelativeTo"] as JsonObject)?["corner"]),
            AnchorOffsetMm = RuleValue.Pair(body["offsetMm"])
        };
    }

    /// <summary>
    /// Columns without a title are dropped; a column without customProperty keeps a null property.
    /// </summary>
    private static List<BomColumnHabit> Columns(JsonNode? node) => node is JsonArray listed
        ? listed.OfType<JsonObject>().Select(column => new BomColumnHabit
            {
                Title = RuleValue.Text(column["title"]) ?? "",
                CustomProperty = RuleValue.Text(column["customProperty"])
            })
            .Where(column => column.Title.Length > 0)
            .ToList()
        : [];

    /// <summary>
    /// A view is kept only with a role and a positive whole balloon count, so balloons of 0 or
    /// absent drop it.
    /// </summary>
    private static List<BalloonViewHabit> BalloonViews(JsonNode? node) => node is JsonArray listed
        ? listed.OfType<JsonObject>().Select(view => new BalloonViewHabit
            {
                Role = RuleValue.Text(view["role"]) ?? "",
                Balloons = RuleValue.Whole(view["balloons"]) ?? 0
            })
            .Where(view => view.Role.Length > 0 && view.Balloons > 0)
            .ToList()
        : [];
}
