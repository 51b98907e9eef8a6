namespace Vellafen.Drawings.Reference;

using System.Text.RegularExpressions;

/// <summary>
/// Classifies a general note into a reuse scope: <see cref="CompanyTemplate"/> (reusable
/// across every drawing — e.g. "CAD DATA", tolerance, deburr wording), <see cref="PartSpecific"/>
/// (only meaningful on this one drawing — e.g. "Outside Radius for all bends", a specific gauge /
/// material), or one of the other scopes below. Part-specific notes are never propagated.
/// </summary>
/// <remarks>
/// The key-token branches run ahead of the text heuristics on purpose: a note keyed under a
/// view-scoped or part-scoped entry is telling us about its ruling, whatever its wording says.
/// </remarks>
public static class NoteClassifier
{
    public const string CompanyTemplate = "company_template";
    public const string PartType = "part_type";
    public const string ViewSpecific = "view_specific";
    public const string PartSpecific = "part_specific";
    public const string ManufacturingProcess = "manufacturing_process";

    /// <summary>
    /// A note that is only the format's own general-notes template shape — a tolerance clause
    /// read off a drawing. It belongs to the template, not to the drawing it was read from.
    /// </summary>
    /// <remarks>
    /// Distinct from <see cref="CompanyTemplate"/>, which is a real company note written into a
    /// template's general-notes block.
    /// </remarks>
    public const string TemplateBoilerplate = "template_boilerplate";

    /// <summary>
    /// Reads a descriptive note into its reuse scope, in the partition's own precedence: notes the
    /// format owns, then a key that names where the note is allowed to apply, then a quantity,
    /// the template's shape, standard and part-type key tokens, corroboration across references,
    /// and a manufacturing process, falling back to <see cref="PartSpecific"/>.
    /// </summary>
    public static string Classify(
        IEnumerable<string> keys,
        string text,
        int sourceCount,
        int refCount,
        IEnumerable<string>? formatOwnedNotes = null)
    {
        // Before anything else: a note on the format's own general-notes roster is the
        // template's, whatever its keys or wording would otherwise decide.
        if (FormatOwnedNotes.Owns(formatOwnedNotes, text))
        {
            return TemplateBoilerplate;
        }

        // Null keys and null key entries become empty strings, so the token checks below never
        // throw on partial input.
        var lowerKeys = (keys ?? Enumerable.Empty<string>()).Select(k => (k ?? "").ToLowerInvariant()).ToList();
        var lowerText = (text ?? "").ToLowerInvariant();

        // Substring matching means any key merely containing "view." or "per_view" is enough; a
        // key like "overview.note" also matches.
        if (lowerKeys.Any(k => k.Contains(ViewSpecific) || k.Contains("view.") || k.Contains("view_note") || k.Contains("per_view")))
        {
            return ViewSpecific;
        }
        if (lowerKeys.Any(k => k.Contains(PartSpecific)))
        {
            return PartSpecific;
        }
        // This key check runs before the wording checks, so a process key outranks a quantity in
        // the text; the ProcessTokens text check near the end is only a fallback.
        if (lowerKeys.Any(k => k.Contains("process")))
        {
            return ManufacturingProcess;
        }
        // A quantity is checked before boilerplate, so "unless otherwise specified ... req. 2"
        // reads part-specific, not template.
        if (LooksPartSpecific(lowerText))
        {
            return PartSpecific;
        }
        // Checked before the standard key tokens, because a key that decided first would call
        // the format's own tolerance default a company note.
        if (LooksTemplateBoilerplate(lowerText))
        {
            return TemplateBoilerplate;
        }
        if (lowerKeys.Any(k => StandardNoteKeyTokens.Any(k.Contains)))
        {
            return CompanyTemplate;
        }
        if (lowerKeys.Any(k => PartTypeKeyTokens.Any(k.Contains)))
        {
            return PartType;
        }
        // Corroboration needs both more than one reference and at least two sources; a single
        // reference can never promote a note, which is what UncorroboratedNotice reports.
        if (refCount > 1 && sourceCount >= 2)
        {
            return CompanyTemplate;
        }
        // Substring tokens like "sand" or "plate" also match inside longer words, so this check is
        // broad by design of the token list.
        if (ProcessTokens.Any(lowerText.Contains))
        {
            return ManufacturingProcess;
        }
        return PartSpecific;
    }

    /// <summary>
    /// Whether <c>text</c> is classified <see cref="PartSpecific"/> only through the fallback path
    /// — that is, it reads part-specific without naming a quantity.
    /// </summary>
    public static bool ClassifiedByFallbackOnly(IEnumerable<string> keys, string text, int sourceCount, int refCount) =>
        string.Equals(Classify(keys, text, sourceCount, refCount), PartSpecific, StringComparison.Ordinal)
        && !LooksPartSpecific((text ?? "").ToLowerInvariant());

    /// <summary>
    /// A notice for general notes read but not adopted as company-wide because only one reference
    /// was available to corroborate them — else <c>null</c>.
    /// </summary>
    public static string? UncorroboratedNotice(int uncorroboratedCount, int refCount)
    {
        // The notice appears only when there is at most one reference; with two or more,
        // uncorroborated notes simply were not on both sheets.
        return uncorroboratedCount > 0 && refCount <= 1
            ? $"{uncorroboratedCount} general note(s) were read but not adopted as company-wide. One reference " +
              "cannot corroborate a note, and a note carried onto every drawing by mistake is worse than a " +
              "missing one — attach a second reference and they will be adopted if both sheets carry them."
            : null;
    }

    /// <summary>
    /// Whether <paramref name="text"/> is the format's general-notes template shape (a short
    /// "unless otherwise specified" tolerance clause) rather than a drawing-specific note.
    /// </summary>
    public static bool IsTemplateBoilerplateText(string? text)
    {
        return LooksTemplateBoilerplate((text ?? "").ToLowerInvariant());
    }

    /// <summary>
    /// Whether a title-block cell's content is a general-notes <i>paste</i> rather than a
    /// per-drawing annotation — a confidentiality, build-to, tolerance, break-sharp-edges,
    /// reference-only, do-not-scale or development-responsibility wording. An empty cell is not.
    /// </summary>
    public static bool IsTitleBlockCellContent(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }
        // Collapsing whitespace lets tokens written with single spaces match cell text broken
        // across lines or padded with runs of spaces.
        var lower = Regex.Replace(text.ToLowerInvariant(), @"\s+", " ");
        return TitleBlockCellContentTokens.Any(lower.Contains);
    }

    /// <summary>
    /// Whether the note as read from the drawing is the template's shape: a text shorter than
    /// 120 characters that names a tolerance "unless otherwise specified".
    /// </summary>
    private static bool LooksTemplateBoilerplate(string lowerText)
    {
        // Long notes are excluded even if they contain the clause, e.g. a 150-character note with
        // extra requirements stays a drawing note.
        if (string.IsNullOrWhiteSpace(lowerText) || lowerText.Length >= 120)
        {
            return false;
        }
        var collapsed = Regex.Replace(lowerText, @"\s+", " ");
        return collapsed.Contains("unless otherwise specified") && collapsed.Contains("tolerance");
    }

    /// <summary>
    /// Whether the text names a quantity — <c>Req. 2</c>, <c>QTY 4</c>, <c>2 per assembly</c>. A
    /// quantity is the part's count, a claim no other part shares.
    /// </summary>
    public static bool NamesAQuantity(string? text) =>
        !string.IsNullOrWhiteSpace(text) && QtyPer.IsMatch(text);

    /// <summary>
    /// The quantity test is the only textual part-specific signal; ClassifiedByFallbackOnly relies
    /// on this to tell the two part-specific paths apart.
    /// </summary>
    private static bool LooksPartSpecific(string lowerText) => NamesAQuantity(lowerText);

    /// <summary>
    /// Whether a classification is one of the scopes that are never reused across drawings —
    /// exposed so callers apply the same exclusion rather than re-deriving it at each call site.
    /// </summary>
    public static bool IsExcludedScope(string? scope) =>
        scope is ViewSpecific or PartSpecific or ManufacturingProcess or TemplateBoilerplate;

    private static readonly string[] StandardNoteKeyTokens = { "cad_data", "break_edge", "break_sharp", "proprietary", "build_to_data", "tolerance", "unless_otherwise" };
    private static readonly string[] PartTypeKeyTokens = { "flat", "bend", "blank", "gauge", "gage", "kfactor", "k-factor", "k_factor" };
    private static readonly string[] ProcessTokens = { "remove sharp", "deburr", "grind", "sand", "tumble", "anneal", "heat treat", "harden", "anodize", "paint", "powder coat", "plate", "passivate", "polish", "bead blast" };

    /// <summary>
    /// Title-block cell wordings that identify a general-notes <b>paste</b> rather than
    /// per-drawing content; lower-cased, matched as a substring of the whitespace-collapsed
    /// cell text.
    /// </summary>
    private static readonly string[] TitleBlockCellContentTokens =
    {
        "sole property", "property of", "proprietary and confidential", "without the written permission",
        "contained in this drawing",
        "build to data", "fabricated to", "tolerances are", "unless otherwise specified",
        "break all sharp edges", "reference only",
        "development responsibility", "requirements are defined", "do not scale",
    };

    /// <summary>
    /// The ways a drawing expresses a quantity — "REQUIRED 2", "2 PER ASSEMBLY", "QTY 2". NOT the
    /// bare word "required" or a bare "per": a template tolerance clause may contain both and must
    /// not read part-specific.
    /// </summary>
    private static readonly Regex QtyPer = new(@"\b(req(uired)?\.?\s*\d+|qty\.?\s*\d+|\d+\s*per\b|\bper\s+(assembly|unit|machine|set))",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
