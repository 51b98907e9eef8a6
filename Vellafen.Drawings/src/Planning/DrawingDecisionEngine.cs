using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Model;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Inspection decisions: should a section be recommended, and can every thread
/// in this part be cosmetic-threaded (hole-wizard holes) or does the rest of the
/// part need traditional thread symbols?
/// </summary>
public sealed class DrawingDecisions
{
    public bool SectionRecommended { get; set; }
    public string? SectionReason { get; set; }
    /// <summary>The ground-truthed cut plane, when the solver could compute one.</summary>
    public SectionPlaneRecommendation? SectionPlane { get; set; }
    /// <summary>"measured" when SectionPlane solved, "inferred" when only the
    /// tallies-only reasons fired — what the gallery must say, in words.</summary>
    public string SectionEvidence { get; set; } = "none";
    public bool CosmeticThreadsRequired { get; set; }
    public bool HoleCalloutsExpected { get; set; }
    public bool EveryThreadIsAWizardHole { get; set; }
    /// <summary>
    /// Process/finish notes the part states as facts — a model's anodize or zinc
    /// plating belongs on the drawing as an explicit note. Token + reason sit
    /// beside the note text.
    /// </summary>
    public List<DecidedNote> ProcessNotes { get; } = new();
}

public static class DrawingDecisionEngine
{
    public const string PartAwareSource = "part_aware";

    /// <summary>
    /// The drawing-process vocabulary, matched case-insensitively on whole-word
    /// boundaries so that a marker is never sheared off a longer word.
    /// </summary>
    private static readonly string[] ProcessValueMarkers = new[]
    {
        "anodize", "anodized", "anodizing", "anodise", "anodised", "anodising",
        "zinc",
        "powder", "powdercoat", "powdercoated", "powdercoating",
        "passivate", "passivated", "black oxide", "nickel", "chrome", "chromate",
        "alodine", "galvanize", "galvanized", "galvanise", "galvanised",
        "phosphate", "e-coat", "ecoat", "paint", "painted",
        "heat treat", "harden", "hardened", "hrc", "nitride", "carburize",
        "plated",
    };

    /// <summary>
    /// Each marker is escaped before joining, so "e-coat" matches literally. The \b anchors keep
    /// "zinc" from matching inside a longer word, and multi-word markers such as "black oxide" need
    /// exactly one space.
    /// </summary>
    private static readonly Regex ProcessValue = new(
        @"\b(?:" + string.Join("|", ProcessValueMarkers.Select(Regex.Escape)) + @")\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Property key phrases that name a manufacturing process field.</summary>
    private static readonly string[] ProcessPropertyKeys = new[]
    {
        "finish", "coating", "plating", "surfacetreatment", "surface treatment",
        "treatment", "heattreat", "heat treat", "hardness",
    };

    /// <summary>Splits a key into words at camel-case humps and non-letter runs.</summary>
    private static readonly Regex KeyWords = new("(?<=[a-z])(?=[A-Z])|[^A-Za-z]+");

    /// <summary>
    /// Null, empty or whitespace-only text never names a process.
    /// </summary>
    public static bool NamesAProcess(string? text) =>
        !string.IsNullOrWhiteSpace(text) && ProcessValue.IsMatch(text);

    public static DrawingDecisions Decide(ModelContextSummary model)
    {
        if (model is null) throw new ArgumentNullException(nameof(model));
        var decisions = new DrawingDecisions();
        FeatureInventory? inventory = model.Inventory;

        // The steps write separate fields of the decisions object, so their order does not change
        // the result. A null inventory leaves the thread and callout flags false but still allows
        // section and process decisions.
        DecideSection(model, inventory, decisions);
        DecideThreadsAndCallouts(inventory, decisions);
        DecideProcessNotes(model, decisions);

        return decisions;
    }

    private static void DecideSection(ModelContextSummary model, FeatureInventory? inventory, DrawingDecisions decisions)
    {
        // Section-view recommendation (trap #4): exterior views alone hide the
        // bore a revolved part's holes drill into; a counterbore's step; a
        // blind hole's depth.
        var sectionReasons = new List<string>();
        if (inventory is not null)
        {
            // A hole counts as blind when it is not through and either has a positive depth or is
            // of a known kind. A null depth or a zero depth on an unknown kind does not count.
            int blindHoles = inventory.HoleGroups.Count(h =>
                !h.IsThrough && (h.DepthMm is > 0 || DrawingHoleKinds.IsKnown(h.Kind)));
            int steppedHoles = inventory.HoleGroups.Count(h => DrawingHoleKinds.IsStepped(h.Kind));
            int threadedHoles = inventory.HoleGroups.Count(h => h.Threaded);
            // The reasons are tiered: stepped holes suppress the blind reason, and either one
            // suppresses the tapped reason, so one hole group is not given three overlapping
            // reasons.
            if (steppedHoles > 0)
                sectionReasons.Add($"{steppedHoles} counterbored/countersunk hole group(s) need depth + step shown in section");
            if (blindHoles > 0 && steppedHoles == 0)
                sectionReasons.Add($"{blindHoles} blind hole group(s) need depth shown in section");
            if (threadedHoles > 0 && steppedHoles == 0 && blindHoles == 0)
                sectionReasons.Add($"{threadedHoles} tapped hole group(s) — thread depth reads best in section");
            // True revolve proof + the feature-engine's bore flag: a revolved shell
            // whose bore is visible only in section (trap #4).
            if (inventory.HasRevolvedGeometry && model.FeatureFlags.TryGetValue("bore", out bool hasBore) && hasBore)
                sectionReasons.Add("revolved part with internal bore — full section is the conventional primary view treatment");
        }
        // Internal features must also gate inspection so non-revolved parts
        // still get sections.
        if (sectionReasons.Count == 0 && model.HasInternalFeatures)
            sectionReasons.Add("internal features are not visible in exterior views");

        // The ground-truthed section plane. Null → plain full section on
        // its tallies-only reason.
        decisions.SectionPlane = SectionPlaneSolver.Solve(model.Geometry);
        SectionPlaneRecommendation? plane = decisions.SectionPlane;
        // A solved plane always adds its own reason and marks the evidence measured, even when no
        // tally fired. Evidence stays "none" only when the plane is null and no reasons were
        // collected.
        if (plane is not null)
        {
            sectionReasons.Add(plane.Reason);
            decisions.SectionEvidence = "measured";
        }
        else if (sectionReasons.Count > 0)
            decisions.SectionEvidence = "inferred";
        // The recommendation and its reason are derived from the same list, so SectionReason is
        // null exactly when no section is recommended.
        decisions.SectionRecommended = sectionReasons.Count > 0;
        decisions.SectionReason = sectionReasons.Count > 0 ? string.Join("; ", sectionReasons) : null;
    }

    private static void DecideThreadsAndCallouts(FeatureInventory? inventory, DrawingDecisions decisions)
    {
        // Threads + callouts: every thread is a wizard hole only when the
        // inventory positively reports no threads outside the hole wizard.
        if (inventory is null) return;
        // Cosmetic threads are required either from the inventory's own flag or from any threaded
        // hole group.
        decisions.CosmeticThreadsRequired = inventory.HasCosmeticThreads || inventory.HoleGroups.Any(h => h.Threaded);
        decisions.HoleCalloutsExpected = inventory.HoleGroups.Count > 0;
        // This is set only when at least one hole group is threaded. A part with no threaded holes
        // never claims that every thread is a wizard hole.
        decisions.EveryThreadIsAWizardHole = inventory.ThreadsOutsideHoleWizard == false
            && inventory.HoleGroups.Any(h => h.Threaded);
    }

    private static void DecideProcessNotes(ModelContextSummary model, DrawingDecisions decisions)
    {
        // Process/finish notes the part itself STATES. Source is the
        // part's own property: either its key names a process field, or it maps
        // to the finish slot and its value sounds like a process. Junk values
        // (none, n/a, fewer than three characters) are no evidence.
        foreach ((string key, string value) in model.CustomProperties)
        {
            if (string.IsNullOrWhiteSpace(value)) continue;
            string keyToken = KeyToken(key);
            bool processKey = IsAProcessKey(key);
            // The value test applies only when the mapper files the key under the finish slot, so
            // an unrelated property whose text happens to say "zinc" adds no note.
            bool valueReads = TitleBlockFieldMapper.Map(key) == TitleBlockSlot.Finish
                && NamesAProcess(value);
            if (!processKey && !valueReads) continue;
            string text = value.Trim();
            // Length is checked after trimming, so "  NA  " counts as two characters and is
            // skipped.
            if (text.Length < 3) continue;
            if (text.Equals("none", StringComparison.OrdinalIgnoreCase)
                || text.Equals("n/a", StringComparison.OrdinalIgnoreCase)
                || text.Equals("n.a.", StringComparison.OrdinalIgnoreCase))
                continue;
            // The label comes from the key with non-letters removed and lower-cased, so "Heat Treat
            // Spec" becomes "heattreatspec" and reads under HEAT TREAT. Checks run in order, so a
            // key holding both "plating" and "coating" gets PLATING.
            string label = NoteLabelForKey(keyToken);
            string upper = text.ToUpperInvariant();
            decisions.ProcessNotes.Add(new DecidedNote
            {
                Note = new StatedProcess(label, upper).Note,
                DedupeToken = text,
                Reason = $"model custom property '{key}' = '{text}' — the drawing must state the process",
            });
        }
    }

    /// <summary>
    /// A property names a manufacturing process field when its key does
    /// ("Surface treatment", "Finish spec") or the title-block mapper files it
    /// under the finish slot.
    /// </summary>
    public static bool NamesAProcessField(string? property) =>
        !string.IsNullOrWhiteSpace(property)
        && (IsAProcessKey(property!)
            || TitleBlockFieldMapper.Map(property) == TitleBlockSlot.Finish);

    private static string KeyToken(string key) => Regex.Replace(key, "[^A-Za-z]+", "").ToLowerInvariant();

    /// <summary>The property KEY check: the key's words tokenize camel/space/
    /// underscore separators alike and are matched against the process key
    /// phrases.</summary>
    private static bool IsAProcessKey(string key)
    {
        // Splitting can leave empty entries at the ends, for example from a leading underscore,
        // and they are dropped. "SurfaceTreatment_Spec" becomes surface, treatment, spec.
        List<string> words = KeyWords.Split(key).Where(word => word.Length > 0).Select(word => word.ToLowerInvariant()).ToList();
        return ProcessPropertyKeys.Select(phrase => phrase.Split(' ')).Any(phrase => Names(words, phrase));
    }

    /// <summary>True when the words contain the phrase, the final word also
    /// in its plural (finish/finishes, treatment/treatments) — "finished" does
    /// not match.</summary>
    private static bool Names(IReadOnlyList<string> words, IReadOnlyList<string> phrase)
    =>
        Enumerable.Range(0, Math.Max(0, words.Count - phrase.Count + 1))
            .Any(start => words.Skip(start).Take(phrase.Count - 1).SequenceEqual(phrase.Take(phrase.Count - 1))
                && IsOrPluralOf(words[start + phrase.Count - 1], phrase[^1]));

    /// <summary>
    /// Plural forms are limited to a bare "s" or "es" suffix; "finished" or "treated" never equal
    /// the stem.
    /// </summary>
    private static bool IsOrPluralOf(string word, string stem) =>
        word == stem || word == stem + "s" || word == stem + "es";

    /// <summary>
    /// Header field a stated process note reads under — from the STATING
    /// property's key.
    /// </summary>
    private static string NoteLabelForKey(string keyToken)
    {
        if (keyToken.Contains("heattreat") || keyToken.Contains("hardness")) return "HEAT TREAT";
        if (keyToken.Contains("plating")) return "PLATING";
        if (keyToken.Contains("coating")) return "COATING";
        return "FINISH";
    }
}

/// <summary>A process/finish note the part states as fact: anodize, zinc
/// plating, powder coating.</summary>
public sealed class DecidedNote
{
    public PlannedNote Note { get; init; } = new();
    public string DedupeToken { get; init; } = "";
    public string Reason { get; init; } = "";
}

/// <summary>
/// A note whose whole MEANING is a stated manufacturing process field —
/// FINISH: ANODIZE, COATING: POWDER COATED — as one typed value (hard rule 1).
/// </summary>
public sealed record StatedProcess(string Label, string Value)
{
    /// <summary>
    /// This is the same separator that Of splits on, so a Note built here parses back to the same
    /// label and value when neither contains ": ".
    /// </summary>
    private const string Separator = ": ";

    public PlannedNote Note => new()
    {
        Text = Label + Separator + Value,
        PlacementSource = DrawingDecisionEngine.PartAwareSource,
    };

    public static StatedProcess? Of(PlannedNote note)
    {
        // Only notes produced with the part-aware source are parsed, so a hand-written note that
        // happens to contain ": " is never mistaken for a stated process.
        if (note.PlacementSource != DrawingDecisionEngine.PartAwareSource) return null;
        int split = note.Text.IndexOf(Separator, StringComparison.Ordinal);
        // A separator at index zero means an empty label, so that text is not read back as a
        // stated process; the value keeps everything after the first separator, so "FINISH:
        // ANODIZE: BLACK" yields label FINISH and value "ANODIZE: BLACK".
        return split <= 0 ? null : new StatedProcess(note.Text[..split], note.Text[(split + Separator.Length)..]);
    }
}
