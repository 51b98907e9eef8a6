using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa.Gates;

/// <summary>
/// Weights for the findings that make a drawing hard to read — overlap,
/// sheet bounds, and sheet text.
/// </summary>
public static class ReadabilityWeights
{
    /// <summary>
    /// The overlaps that make a drawing unreadable, and how badly. Ordered
    /// the way a reviewer reads them.
    ///
    /// <para>Buried text scores <b>4</b>. Text over text, text on geometry
    /// and a section letter on its own line score <b>2</b>; a line through
    /// text scores <b>1</b>.</para>
    /// </summary>
    public const int TextBuried = 4;
    /// <summary>
    /// These values are summed per entity group in PairsAmong, so changing one shifts both the
    /// worst and the total used by HeavierIn.
    /// </summary>
    public const int TextOverText = 2;
    public const int TextOnGeometry = 2;
    public const int SectionLetter = 2;
    public const int LineThroughText = 1;

    /// <summary>Sheet content off the paper — 4, with buried text.</summary>
    public const int OffTheDrawableArea = 4;

    /// <summary>A dimension that floats.</summary>
    public const int DimensionFloats = 2;

    /// <summary>Two tables on one sheet competing for the same space.</summary>
    public const int TableConflict = 4;

    /// <summary>Each whole per cent a view overflows its space, past the tolerance.</summary>
    public const int ViewsTooSmallPerPercent = 1;

    /// <summary>
    /// Ordinal keys: a code differing only in case gets no weight.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, int> ByCode =
        new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["overlap.text_buried"] = TextBuried,
            ["overlap.text_text"] = TextOverText,
            ["overlap.section_letter"] = SectionLetter,
            ["overlap.text_geometry"] = TextOnGeometry,
            ["overlap.note_geometry"] = TextOnGeometry,
            ["overlap.bend_note_geometry"] = TextOnGeometry,
            ["overlap.line_text"] = LineThroughText,
            ["overlap.leader_text"] = LineThroughText,
            ["overlap.section_line"] = LineThroughText,
            ["sheet.text_outside"] = OffTheDrawableArea,
            // Text over the title-block weighs the same as text off the
            // paper: unreadable where it lands.
            ["overlap.text_format"] = OffTheDrawableArea,
        };

    /// <summary>
    /// Codes outside the table weigh nothing and are left out of PairsAmong entirely.
    /// </summary>
    public static bool Weighs(string code) => ByCode.ContainsKey(code);

    /// <summary>
    /// Unknown codes weigh 0 rather than throwing.
    /// </summary>
    public static int Of(string code) => ByCode.TryGetValue(code, out int w) ? w : 0;

    /// <summary>The codes that count as one text colliding with another mark.</summary>
    private static readonly IReadOnlySet<string> Collisions = new HashSet<string>(StringComparer.Ordinal)
    {
        "overlap.text_buried",
        "overlap.text_text",
        "overlap.section_letter",
    }.ToReadOnlySet();

    /// <summary>
    /// The three collision codes are a subset of the weighted codes, so every collision also
    /// appears in PairsAmong.
    /// </summary>
    public static bool IsACollision(string code) => Collisions.Contains(code);

    /// <summary>The pairs among the collision findings only.</summary>
    public static IReadOnlyDictionary<string, PairWeight> CollisionsAmong(
        IEnumerable<GateFinding> findings) =>
        PairsAmong(findings.Where(finding => IsACollision(finding.Code)));

    /// <summary>
    /// Every weighted finding, grouped by the entities it names in ordinal
    /// order; each group carries its worst weight and its total.
    /// </summary>
    public static IReadOnlyDictionary<string, PairWeight> PairsAmong(
        IEnumerable<GateFinding> findings) =>
        findings.Where(finding => Weighs(finding.Code))
            .GroupBy(finding => string.Join("|",
                (finding.Entities ?? Array.Empty<string>()).OrderBy(id => id, StringComparer.Ordinal)),
                StringComparer.Ordinal)
            .ToDictionary(pair => pair.Key,
                pair => new PairWeight(pair.Max(finding => Of(finding.Code)),
                    pair.Sum(finding => Of(finding.Code))),
                StringComparer.Ordinal);

    /// <summary>
    /// The pairs a change made heavier. A pair with no weight before
    /// weighs more than none.
    /// </summary>
    public static IReadOnlySet<string> HeavierIn(
        IReadOnlyDictionary<string, PairWeight> later,
        IReadOnlyDictionary<string, PairWeight> earlier) =>
        later.Where(pair => pair.Value.IsHeavierThan(earlier.GetValueOrDefault(pair.Key)))
            .Select(pair => pair.Key)
            .ToHashSet(StringComparer.Ordinal).ToReadOnlySet();
}

/// <summary>
/// The worst and the total weight of the findings on one pair.
/// </summary>
public readonly record struct PairWeight(int Worst, int Total)
{
    /// <summary>
    /// Heavier when either the worst weight or the total weight exceeds
    /// the earlier one's.
    /// </summary>
    public bool IsHeavierThan(PairWeight earlier) =>
        Worst > earlier.Worst || Total > earlier.Total;
}
