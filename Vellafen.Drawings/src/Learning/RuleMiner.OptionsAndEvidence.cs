using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.Drawings.Learning;

/// <summary>
/// One DDM reference display with the document it came from and the scope it is mined
/// under. Mining runs per sheet: the rules of one sheet are read from that sheet's
/// drawings and the notes upon it, never from another sheet's. A null sheet is the
/// legacy whole-document scope, by which every display of the document may contribute.
/// </summary>
public sealed record MinedReference(ReferenceRecord Record, DrawingDocumentModel Ddm, string? Scope);

/// <summary>
/// Miner sensitivity. Kept on the options object rather than as constants so that the
/// corpus report can sweep them and the numbers are found rather than tuned by feel.
/// </summary>
public sealed class MinerOptions
{
    /// <summary>
    /// Three clean references on the same rule are enough to call it fixed. The threshold
    /// is a question of how often references agree by chance, not of whether a single
    /// reference can be trusted — and the references are not independent, being one
    /// drawing's cells times its parameters.
    /// </summary>
    public int CleanSamplesForFixed
   {
        // Read by the corpus report as a swept value, so changing the default shifts every verdict
        // that counts clean references.
        get;
        init;
    } = 3;

    /// <summary>
    /// For the measured check: the mutating references needed before the present value
    /// is trusted instead of the drafter's standard, since the drafter's standard being
    /// wrong is what the check is there to catch.
    /// </summary>
   public int SamplesForConflictTolerance
    {
        // Counts mutating references, a separate tally from the clean count above.
        get;
        init;
    } = 5;

    /// <summary>
    /// How far a measured value may sit from the standard and still be treated as
    /// 'the standard' rather than as drift the check should report. In millimetres.
    /// </summary>
    public double ConflictTolerance
   {
        // Applied in millimetres, the same unit the JSON exports use.
        get;
        init;
    } = 0.1;

    /// <summary>
    /// Shared instance; the init-only setters keep callers from changing it after construction.
    /// </summary>
    public static MinerOptions Default
    {
        get;
    } = new();
}

/// <summary>
/// Mines standard-specific RULES from created and modified DDM references.
/// </summary>
public sealed partial class RuleMiner
{
    /// <summary>
    /// Coordinates come in metres and are written in millimetres rounded to 2 places, so 0.12345 m
    /// becomes 123.45 mm; a position shorter than two values or an extent shorter than four is
    /// written as null rather than partly.
    /// </summary>
    private static JsonNode? JsonOfNote(DdmNote n) => new JsonObject
        {
            ["text"] = n.Text,
            ["positionMm"] = n.PositionM is { Length: >= 2 } p
                ? new JsonArray(Math.Round(p[0] * MetresToMm, 2), Math.Round(p[1] * MetresToMm, 2))
                : null,
            ["extentMm"] = n.ExtentM is { Length: >= 4 } e
                ? new JsonArray(Math.Round(e[0] * MetresToMm, 2), Math.Round(e[1] * MetresToMm, 2), Math.Round(e[2] * MetresToMm, 2), Math.Round(e[3] * MetresToMm, 2))
                : null,
        };

    /// <summary>
    /// Column titles are copied in their order, and a table with no position keeps its other fields
    /// with a null position.
    /// </summary>
    private static JsonNode? JsonOfTable(DdmTable t) => new JsonObject
        {
            ["type"] = t.Type,
            ["title"] = t.Title,
            ["positionMm"] = t.PositionM is { Length: >= 2 } p
                ? new JsonArray(Math.Round(p[0] * MetresToMm, 2), Math.Round(p[1] * MetresToMm, 2))
                : null,
            ["anchored"] = t.Anchored,
            ["columns"] = new JsonArray(t.ColumnTitles.Select(c => (JsonNode?)c).ToArray()),
        };

    /// <summary>
    /// Section and detail geometry is rounded to 3 places, finer than positions, so 0.0101234 m
    /// becomes 10.123 mm; a detail missing its centre pair or radius is written as null as a whole.
    /// </summary>
    private static JsonNode? JsonOfView(DdmView v, DrawingDocumentModel ddm) => new JsonObject
        {
            ["name"] = v.Name,
            ["direction"] = DdmViewRoles.RoleOf(v, ddm),
            ["type"] = v.Type,
            ["baseView"] = v.BaseViewName,
            ["positionMm"] = v.PositionM is { Length: >= 2 } p
                ? new JsonArray(Math.Round(p[0] * MetresToMm, 2), Math.Round(p[1] * MetresToMm, 2))
                : null,
            ["scale"] = v.ScaleDecimal,
            ["sectionLines"] = new JsonArray(v.SectionLines
                .Where(l => l.LineView is { Length: >= 4 })
                .Select(l => (JsonNode?)new JsonObject
                {
                    // Only the first four values of LineView are exported; the Where above keeps
                    // lines with fewer than four out, so the null-forgiving access cannot fail
                    // here.
                    ["label"] = l.Label,
                    ["lineViewMm"] = new JsonArray(l.LineView!.Take(4)
                        .Select(x => (JsonNode?)Math.Round(x * MetresToMm, 3)).ToArray()),
                })
                .ToArray()),
            ["detail"] = v.Detail is { CenterView.Length: >= 2, RadiusView: { } r }
                ? new JsonObject
                {
                    ["labels"] = new JsonArray(v.Detail.Labels.Select(x => (JsonNode?)x).ToArray()),
                    ["centerViewMm"] = new JsonArray(
                        Math.Round(v.Detail.CenterView![0] * MetresToMm, 3),
                        Math.Round(v.Detail.CenterView![1] * MetresToMm, 3)),
                    ["radiusViewMm"] = Math.Round(r * MetresToMm, 3),
                }
                : null,
        };

    /// <summary>
    /// Scopes match only exactly: a null scope matches only references mined under the whole
    /// document, never a named sheet.
    /// </summary>
    private static bool InScope(MinedReference r, string? scope) => r.Scope == scope;

    /// <summary>A null sheet is the whole document.</summary>
    private static bool OnSheet(DdmView v, DdmSheet? sheet) => sheet is null || v.Sheet == sheet.Id;

    /// <summary>A free-standing note of the customer's own on the sheet: not owned by a view, not a balloon.</summary>
    private static bool IsSheetNote(DdmNote n, DdmSheet? sheet) =>
        (sheet is null || n.Sheet == sheet.Id)
        && n.OwnerView is null
        && !(n.IsBalloon ?? false)
        && DdmNotes.IsTheCustomersOwn(n);

    /// <summary>
    /// As with views, a null sheet admits every table of the document.
    /// </summary>
    private static bool OnSheet(DdmTable t, DdmSheet? sheet) => sheet is null || t.Sheet == sheet.Id;
}
