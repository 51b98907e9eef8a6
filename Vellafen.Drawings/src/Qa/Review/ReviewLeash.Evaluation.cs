using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference;
using ReviewItem = Vellafen.Drawings.Contracts.ReviewItem;

namespace Vellafen.Drawings.Qa.Review;

/// <summary>
/// Decides which review remarks reach the human reviewer. Every rule is evaluated on each remark. A remark that
/// fires any rule is dropped under its highest-ranked rule, and a remark that fires none is shown. The audit
/// records the kind the reviewer wrote, the kind shown, and the rules each dropped remark broke.
/// </summary>
public static class ReviewLeash
{
    private const string FlatWord = "flat";
    private const string BomWord = "bom";
    private const string BillWord = "bill";
    private const string RevisionWord = "rev";
    private const string HoleWord = "hole";
    private const string BomTable = "BillOfMaterials";
    private const string RevisionTable = "Revision";
    private const string FirstAngle = "first";
    private const string ThirdAngle = "third";
    private const double SameOutline = 0.1;
    private const double SameRatio = 1e-06;
    private const string GeneralTolerance = "general tolerance";
    private static readonly string[] PictorialWords = ["iso", "pictorial"];
    private static readonly Regex ToleranceText = new("TOLERANC|TOL\\.|±", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The dimension types that size each feature class when a dimension carries no class of its own.</summary>
    private static readonly IReadOnlyDictionary<string, string[]> ClassDimensionTypes =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            [HoleWord] = ["diameter"],
            ["slot"] = ["linear", "radial"],
            ["bend"] = ["angular", "radial"],
            ["fillet"] = ["radial"],
        };

    /// <summary>The sheet-attribute families, keyed by the attribute vocabulary.</summary>
    private static readonly IReadOnlyDictionary<string, string> SheetAttributeFamily =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["paper"] = "paper", ["scale"] = "scale", ["units"] = "units",
            ["decimals"] = "decimals", ["projection"] = "projection", ["drafting_standard"] = "drafting_standard",
        };

    private static readonly IReadOnlyDictionary<string, string> AttributeOfFamily =
        SheetAttributeFamily.ToDictionary(pair => pair.Value, pair => pair.Key, StringComparer.Ordinal);

    private const string SectionWord = "section";

    /// <summary>Three decimals cover the envelope's own precision (0.001 mm), so a printed length means the same value.</summary>
    private const int ValueDecimals = 3;
    private static readonly string[] NeedThePart =
        ["missing_size", "missing_location", "missing_callout", "missing_view", "redundant"];
    private static readonly string[] AssemblyDetail =
        ["missing_size", "missing_location", "missing_callout", "missing_note"];
    private static readonly string[] ContradictionKinds = ["wrong_value", "conflict"];
    private static readonly string[] NotHoleClasses = ["bend", "slot", "fillet", "round"];
    private static readonly string[] NotSizeClasses = ["bend", "fillet"];

    /// <summary>The profile section each remark's ask draws on, so remarks whose section is incomplete reach R3.</summary>
    private static readonly IReadOnlyDictionary<string, string> SectionOf = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["missing_size"] = "dimensions", ["missing_location"] = "dimensions", ["missing_callout"] = "dimensions",
        ["missing_tolerance"] = "dimensions", ["missing_note"] = "notes", ["missing_view"] = "views",
        ["missing_table"] = "tables", ["missing_balloon"] = "balloons", ["missing_title_entry"] = "titleBlock",
    };

    /// <summary>The measured finding kinds that already cover a remark kind (R11).</summary>
    private static readonly IReadOnlyDictionary<string, string[]> CoveredByMeasured =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["missing_title_entry"] = [ReviewFoundKinds.MaterialCellEmpty.Name],
            ["missing_view"] = [ReviewFoundKinds.PlannedViewMissing.Name, ReviewFoundKinds.SectionWithoutView.Name],
            ["missing_balloon"] = [ReviewFoundKinds.BalloonsIncomplete.Name],
            ["wrong_value"] = [ReviewFoundKinds.PlaceholderLeft.Name],
        };

    /// <summary>
    /// Whether the drawing is read as a released sheet: not made by Vellafen and paired with no reference.
    /// </summary>
    public static bool ReadAsReleased(bool madeByVellafen, ReferenceRelation relation) =>
        !madeByVellafen && relation == ReferenceRelation.None;

    /// <summary>
    /// The reading scope recorded on the run's items: "full" always on copies and reference readings, and left
    /// full when the enterprise chose another scope. "partContradictions" means the released sheet's own
    /// model narrowed the reviewer to contradictions with the part.
    /// </summary>
    public static string Scope(LeashInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return ScopeOf(input.MadeByVellafen, input.Relation, input.Options);
    }

    /// <summary>The scope rule of <see cref="Scope"/>, over the two facts the appeal manifest also holds.</summary>
    public static string ScopeOf(bool madeByVellafen, ReferenceRelation relation, ReviewLeashOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return ReadAsReleased(madeByVellafen, relation) && options.ReleasedSheetScope == ReleasedSheetScope.PartContradictions
            ? "partContradictions"
            : "full";
    }

    /// <summary>
    /// Weighs one run's remarks: normalizes and rekinds each, shows those no rule fires on, and drops the rest
    /// under their highest-ranked rule.
    /// </summary>
    public static LeashResult Run(IReadOnlyList<ReviewItem> items, LeashInput input)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(input);
        var shown = new List<ShownItem>();
        var dropped = new List<DroppedItem>();
        foreach (var raw in items)
        {
            var normalized = Normalized(raw);
            var kindRekinded = Rekinded(normalized, input);
            // The audit records the reviewer's own kind only when rekinding changed it; null means
            // the kind stood.
            var kindWas = kindRekinded.Kind == normalized.Kind ? null : normalized.Kind;
            // Rules are sorted by rank, so the first one becomes the drop reason and the rest are
            // kept only as extra broken rules; the order they are yielded in does not decide the
            // reason.
            var firing = Firing(kindRekinded, kindWas, input, shown).OrderBy(LeashRules.Rank).ToList();
            if (firing.Count > 0)
            {
                dropped.Add(new DroppedItem(kindRekinded, firing[0], [.. firing.Skip(1)], kindWas));
                continue;
            }
            // A shown remark joins the list that later remarks test for duplicates (R11), so with
            // two identical remarks the first is shown and the second is dropped.
            shown.Add(new ShownItem(kindRekinded, ReviewCategories.Of(kindRekinded, input.Drawing), kindWas));
        }
        return new LeashResult(shown, dropped);
    }

    /// <summary>
    /// Yields every rule one remark fires, in the order knockouts, then grounding, then questions, then craft.
    /// </summary>
    private static IEnumerable<string> Firing(ReviewItem item, string? originalKind, LeashInput input, IReadOnlyList<ShownItem> shown)
    {
        // Reading the reference drawing itself drops every remark, whatever else fires.
        if (input.Relation == ReferenceRelation.IsTheReference)
        {
            yield return "R12";
        }
        // R0 is tested only on rekinded remarks: a missing callout turned into wrong_value is
        // dropped when the drawn callout prints the same symbols as one of the reference's
        // callouts.
        if (originalKind is not null && RekindedCalloutIsTheReferences(item, input))
        {
            yield return "R0";
        }
        if (ScalesAPictorialView(item, input))
        {
            yield return "R15";
        }
        if (OutsideTheReleasedSheetScope(item, input))
        {
            yield return "R16";
        }
        if (!Grounded(item, input))
        {
            yield return "R1";
        }

        var evidenceRule = ReferenceEvidenceRule(item, input);
        if (evidenceRule is not null)
        {
            yield return evidenceRule;
        }
        if (Excused(item, input))
        {
            yield return "R2b";
        }
        if (MissingFromAnIncompleteSection(item, input))
        {
            yield return "R3";
        }

        // On a drawn copy, a missing-kind remark backed by a reference element that the print
        // carries fewer of stays valid even when the cited features look sized or are not holes,
        // so R4 and R5 are held back.
        var drawnElementGone = input.IsADrawnCopy && ReviewItemKinds.IsMissing(item.Kind)
                               && CitedPrintsFewer(item, input).Any();
        if (!drawnElementGone && AlreadySized(item, input))
        {
            yield return "R4";
        }
        if (!drawnElementGone && NotAHole(item, input))
        {
            yield return "R5";
        }
        if (NeedsThePart(item, input))
        {
            yield return "R6";
        }
        if (AsksAnAssemblyForDetail(item, input))
        {
            yield return "R7";
        }
        if (item.Kind == "redundant" && !RedundantPair(item, input))
        {
            yield return "R8";
        }
        if (!OneLine(item))
        {
            yield return "R9";
        }
        if (Duplicated(item, input, shown))
        {
            yield return "R11";
        }
        if (Vague(item, input))
        {
            yield return "R13";
        }
        if (AsksForASignOff(item, input))
        {
            yield return "R14";
        }
    }

    /// <summary>
    /// Null kind, line and evidence become empty strings, and blank cites are trimmed away, so
    /// every later rule can read these fields without null checks. An empty kind then fails the
    /// vocabulary test in R1.
    /// </summary>
    private static ReviewItem Normalized(ReviewItem raw) => raw with
    {
        Kind = raw.Kind ?? "",
        Line = raw.Line ?? "",
        Evidence = raw.Evidence ?? "",
        Cites = (raw.Cites ?? []).Select(cite => cite?.Trim() ?? "").Where(cite => cite.Length > 0).ToList(),
    };

    /// <summary>
    /// A cite beginning "R." resolves on the reference pack and any other cite on the drawing. With
    /// no reference, an "R." cite resolves to nothing.
    /// </summary>
    private static PackElement? Element(string cite, LeashInput input) => cite.StartsWith("R.", StringComparison.Ordinal)
        ? input.Reference?.Find(cite)
        : input.Drawing.Find(cite);

    private static IEnumerable<PackElement> OnTheDrawing(ReviewItem item, LeashInput input) =>
        item.Cites.Where(cite => !cite.StartsWith("R.", StringComparison.Ordinal))
            .Select(input.Drawing.Find)
            .OfType<PackElement>();

    private static IEnumerable<PackElement> OnTheReference(ReviewItem item, LeashInput input) =>
        input.Reference is null
            ? []
            : item.Cites.Where(cite => cite.StartsWith("R.", StringComparison.Ordinal))
                .Select(input.Reference.Find)
                .OfType<PackElement>();

    /// <summary>
    /// The feature F0 is left out of every feature-based rule.
    /// </summary>
    private static IEnumerable<PackFeature> CitedFeatures(ReviewItem item, LeashInput input) =>
        OnTheDrawing(item, input).OfType<PackFeature>().Where(feature => feature.Id != "F0");

    private static string Subject(ReviewItem item) => ReviewItemSubjects.Of(item.Subject);

    /// <summary>
    /// The rule a missing-kind or <c>differs_from_standard</c> remark breaks for lack of grounds in the reference:
    /// none when the reference backs it, <c>R2/D9</c> when the reference diverges, otherwise <c>R2</c>. Without a
    /// reference a missing-kind remark is itself the grounds, while a <c>differs_from_standard</c> one has none.
    /// Under <see cref="ReferenceRelation.ComparedWith"/> the grounds are the reference's conventions.
    /// </summary>
    private static string? ReferenceEvidenceRule(ReviewItem item, LeashInput input)
    {
        // Only missing-kind and differs_from_standard remarks need grounds in the reference; every
        // other kind returns null here.
        var missingAsk = ReviewItemKinds.IsMissing(item.Kind) || item.Kind == "differs_from_standard";
        if (!missingAsk)
        {
            return null;
        }
        if (!input.HasReference)
        {
            // With no reference, a missing-kind remark needs no outside grounds, but
            // differs_from_standard has nothing to differ from and fires R2.
            return item.Kind == "differs_from_standard" ? "R2" : null;
        }

        var (matched, diverged) = input.Relation == ReferenceRelation.ComparedWith
            ? ComparedGround(item, input)
            : SingleGround(item, input);
        if (matched)
        {
            return null;
        }
        // When the reference is silent, the PartNeedsGround option lets a part fact proven on a
        // cited feature stand in for the missing grounds. This applies only to a divergence, never
        // to plain R2.
        if (diverged && input.Options.ReferenceSilence == ReferenceSilence.PartNeedsGround && ThePartNeedsIt(item, input))
        {
            return null;
        }
        return diverged ? "R2/D9" : "R2";
    }

    /// <summary>True when the ask is grounded in a part fact the model and the feature-set verdict prove.</summary>
    private static bool ThePartNeedsIt(ReviewItem item, LeashInput input)
    {
        if (item.Kind is not ("missing_size" or "missing_location" or "missing_callout" or "missing_tolerance"))
        {
            return false;
        }
        return CitedFeatures(item, input).Any(feature =>
            feature.Coverage == Coverage.NotSized
            || (item.Kind == "missing_tolerance" && feature.Class is HoleWord or "round"));
    }

    private static (bool Matched, bool Diverged) SingleGround(ReviewItem item, LeashInput input)
    {
        // If the reference is somehow absent, this reports neither matched nor diverged, which
        // leads to plain R2.
        var reference = input.Reference;  // non-null by the caller's contract
        if (reference is null)
        {
            return (false, false);
        }
        if (item.Kind == "differs_from_standard")
        {
            return (DiffersFromItsReference(item, input, reference), false);
        }
        if (OnTheReference(item, input).Any(element => Evidence(item, element, input)))
        {
            return (true, false);
        }

        // A copy print that carries fewer dimensions than the reference they copy holds what the reference
        // holds that the print does not (Appendix B.10).
        if (input.IsADrawnCopy && CitedPrintsFewer(item, input).Any())
        {
            return (true, false);
        }

        // No piece of the reference of the asked kind anywhere on the sheet is itself a divergence from the standard.
        return (false, !reference.Elements.Values.Any(element => Evidence(item, element, input)));
    }

    /// <summary>
    /// A <c>differs_from_standard</c> cite backs a difference of the sheets, not a finding of the reference's
    /// own model: the reference's value under the cited subject against this document's value and attribute, or
    /// — the matching presentation cited again as the standard — the same subject and kind printed both here and
    /// on the reference.
    /// </summary>
    private static bool DiffersFromItsReference(ReviewItem item, LeashInput input, ReviewPack reference)
    {
        if (ReviewItemSubjects.IsSheetAttribute(item.Subject))
        {
            // A sheet-attribute remark is backed when the two sheets' values differ. A missing
            // value on either side counts as differing, because SameSheetAttribute returns false
            // for it.
            return !SameSheetAttribute(Subject(item), SheetValue(input.Drawing, Subject(item)), SheetValue(reference, Subject(item)));
        }
        var drawnKinds = OnTheDrawing(item, input).Select(element => element.Kind).ToHashSet();
        return OnTheReference(item, input).Any(element => drawnKinds.Contains(element.Kind));
    }

    /// <summary>True when the element backs the remark's asked kind and the remark's own subject.</summary>
    private static bool Evidence(ReviewItem item, PackElement element, LeashInput input)
    {
        var subject = Subject(item);
        return item.Kind switch
        {
            "missing_note" => element is PackNote { ViewLabel: null },

            // A title field that is one of the fields the remark names.
            "missing_title_entry" => element is PackTitleField field
                && ItemFields(item, input).Any(wanted => TitleBlockCells.SameField(field.Field, wanted)),
            "missing_view" => element is PackView view && ViewTypeMatches(subject, view.Type, view.FlatPattern, view.Pictorial),
            "missing_table" => element is PackTable table && TableTypeMatches(subject, table.Type),
            "missing_balloon" => element is PackBalloon,
            "missing_callout" => CalloutEvidence(element, input),
            "missing_tolerance" => ToleranceEvidence(element) || input.IsADrawnCopy && PrintsFewer(element, input),
            "missing_size" or "missing_location" => SizeEvidence(item, subject, element, input),
            _ => false,
        };
    }

    private static bool SizeEvidence(ReviewItem item, string subject, PackElement element, LeashInput input)
    {
        if (input.IsADrawnCopy && PrintsFewer(element, input))
        {
            return true;
        }
        if (element is not PackDimension dimension)
        {
            return false;
        }
        if (subject == "overall")
        {
            return dimension.Overall;
        }
        if (!ReviewItemSubjects.IsFeatureClass(subject))
        {
            return true;
        }
        // A hole callout dimension sizes a hole even when it carries no feature class of its own.
        var classed = dimension.FeatureClasses.Contains(subject) || (subject == HoleWord && dimension.IsHoleCallout);
        if (item.Kind == "missing_location" && input.Relation == ReferenceRelation.FollowsTheReference)
        {
            // Following the reference, a location is evidenced only by a dimension of the asked class.
            return classed;
        }
        // Falling back to dimension type applies only to unclassed dimensions and only for
        // missing_size. The subject has already passed IsFeatureClass, so the ClassDimensionTypes
        // lookup assumes every feature-class subject has an entry there; a class without one
        // throws KeyNotFoundException.
        return classed || (item.Kind == "missing_size" && dimension.FeatureClasses.Count == 0
            && ClassDimensionTypes[subject].Contains(dimension.Type, StringComparer.Ordinal));
    }

    /// <summary>A hole callout is evidenced by a callout or chamfer dimension, a note attached to a hole, or a symbol family the drawing carries fewer of (D8).</summary>
    private static bool CalloutEvidence(PackElement element, LeashInput input) => element switch
    {
        PackDimension dimension => dimension.IsHoleCallout || dimension.Type == "chamfer",
        PackNote note => note.Attachments.Any(attachment => FeatureCoverage.ClassOf(attachment.Feature, attachment.FeatureType) == HoleWord),

        // More symbols of the family on the reference than on the drawing record callouts the drawing lacks.
        PackSymbol symbol => Count(input.Drawing, symbol.FamilyKey) < Count(input.Reference, symbol.FamilyKey),
        _ => false,
    };

    /// <summary>How many symbols carry a family record on one pack; an absent pack (no reference) counts none.</summary>
    private static int Count(ReviewPack? pack, string familyKey) =>
        pack is null ? 0 : pack.All<PackSymbol>().Count(symbol => symbol.FamilyKey == familyKey);

    /// <summary>A toleranced dimension, a symbol, or a note reading as a tolerance note evidences a tolerance (D2).</summary>
    private static bool ToleranceEvidence(PackElement element) => element switch
    {
        PackDimension dimension => dimension.Toleranced,
        PackSymbol => true,
        _ => element is PackNote note && ToleranceText.IsMatch(note.Printed),
    };

    /// <summary>
    /// The cited reference elements that carry at least one more printed piece of their kind and text than the
    /// drawn copy does (Appendix B.10) — how a fewer-pieces difference grounds the remark: what the reference
    /// positions that the print lacks is the asked absence.
    /// </summary>
    private static IEnumerable<PackElement> CitedPrintsFewer(ReviewItem item, LeashInput input) =>
        OnTheReference(item, input).Where(element => PrintsFewer(element, input));

    private static bool PrintsFewer(PackElement referenceElement, LeashInput input)
    {
        // Only reference-side dimensions and symbols can print fewer. Drawn elements, and a
        // missing reference, never count.
        if (referenceElement is not (PackDimension or PackSymbol) || !referenceElement.IsReference || input.Reference is null)
        {
            return false;
        }
        var printed = referenceElement.Printed.Trim();
        // Texts are trimmed and compared ordinally. For example, a drawing printing "Ø6" once
        // against a reference printing it twice gives 1 < 2, which is true.
        return Printing(input.Drawing, referenceElement.Kind, printed) < Printing(input.Reference, referenceElement.Kind, printed);
    }

    /// <summary>How many pieces of a printed kind and text a pack carries — notes labelled to a view excluded.</summary>
    private static int Printing(ReviewPack pack, PackKind kind, string text) => pack.Elements.Values.Count(element =>
        element.Kind == kind && element is not PackNote { ViewLabel: not null }
        && string.Equals(element.Printed.Trim(), text, StringComparison.Ordinal));

    /// <summary>
    /// Broad family words accept every producer form in P.1's grouping; specific words still require the view the
    /// reference actually showed.
    /// </summary>
    private static bool ViewTypeMatches(string subject, string viewType, bool flatPattern, bool pictorial)
    {
        // An empty subject accepts any view or table.
        if (subject.Length == 0)
        {
            return true;
        }
        if (subject.Contains(FlatWord, StringComparison.Ordinal))
        {
            return flatPattern;
        }
        var type = viewType.ToLowerInvariant();
        if (PictorialWords.Any(word => subject.Contains(word, StringComparison.Ordinal)))
        {
            // A drawn pictorial view may label none of its words, so the record's own flag answers first.
            return pictorial || PictorialWords.Any(word => type.Contains(word, StringComparison.Ordinal));
        }
        // Matching runs both ways as a substring test: the subject "front" matches the type
        // "front", and the subject "front view" also matches the type "front". The view type is
        // lowered to match the subject, which comes lowered through Subject.
        return subject.Contains(type, StringComparison.Ordinal) || type.Contains(subject, StringComparison.Ordinal);
    }

    private static bool TableTypeMatches(string subject, string type)
    {
        if (subject.Length == 0)
        {
            return true;
        }
        if (subject.Contains(BomWord, StringComparison.Ordinal) || subject.Contains(BillWord, StringComparison.Ordinal))
        {
            return type.Contains(BomTable, StringComparison.OrdinalIgnoreCase);
        }
        if (subject.Contains(RevisionWord, StringComparison.Ordinal))
        {
            return type.Contains(RevisionTable, StringComparison.OrdinalIgnoreCase);
        }
        if (subject.Contains(HoleWord, StringComparison.Ordinal))
        {
            return type.Contains(HoleWord, StringComparison.OrdinalIgnoreCase);
        }
        // Any other subject is matched by its first word only, case-insensitively.
        return type.Contains(subject.Split(' ')[0], StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The grounds a remark has in the compared-with reference's conventions. A kind no family speaks to is
    /// matched; sizes and locations, which no convention states, diverge. A remark citing no supporting rule
    /// diverges when no rule of its family exists at all, and is plain <c>R2</c> otherwise. A cited rule backs a
    /// missing-kind remark; a <c>differs_from_standard</c> remark is backed when the sheet's value differs from
    /// every rule of the attributes it speaks of, and contradictory rule values conclude nothing.
    /// </summary>
    private static (bool Matched, bool Diverged) ComparedGround(ReviewItem item, LeashInput input)
    {
        var families = RuleFamilies(item, input);
        if (families is null)
        {
            // Null means the kind has no convention family, so the compared reference has nothing
            // to say against it and counts as matched.
            return (true, false);   // a kind no convention family speaks to
        }
        if (families.Count == 0)
        {
            return (false, true);   // sizes and locations no convention states
        }
        var rules = input.Rules.Ordered.Select(rule => rule.Value).ToList();
        // Only cites that resolve to conventions are weighed here; element cites are ignored.
        var cited = item.Cites.Select(input.Rules.Find).OfType<ConventionValue>()
            .Where(rule => Supports(item, rule, families, input)).ToList();
        if (cited.Count == 0)
        {
            // No rule of the asked family at all is a divergence (R2/D9); a rule stated but not cited is plain R2.
            return (false, !rules.Any(rule => InFamilies(rule, families)));
        }
        if (item.Kind != "differs_from_standard")
        {
            return (true, false);   // a rule in the asked family is itself the publisher's stated value
        }

        // A value the sheet states against every rule of the attribute grounds the remark (Appendix B.21, B.28).
        var attributes = cited.Select(rule => rule.Family).Where(AttributeOfFamily.ContainsKey).Distinct().ToList();
        if (attributes.Any(family => !input.Rules.Conventions.HoldsOneValue(family)))
        {
            return (false, false);   // contradictory rule values conclude nothing
        }
        var attributeNames = SheetAttributesAbout(item, input, attributes);
        // All() is true over an empty set. When no attribute applies, for example a non-sheet
        // subject with drawn cites that are not all sheets, the remark counts as backed.
        var diverged = attributeNames.All(family => SheetDiffersFromEveryRule(family, input, rules));
        return (diverged, false);
    }

    /// <summary>
    /// The sheet attributes a <c>differs_from_standard</c> remark speaks of: the one its subject names, or —
    /// over a sheet subject on the drawing — every cited convention attribute, so a sheet's own statement of
    /// the cited rule's attribute upholds the remark just as presentation evidence does (Appendix B.28).
    /// </summary>
    private static IEnumerable<string> SheetAttributesAbout(ReviewItem item, LeashInput input, IReadOnlyList<string> citedAttributes)
    {
        if (ReviewItemSubjects.IsSheetAttribute(item.Subject))
        {
            // The subject was checked as a sheet attribute, so the lookup cannot miss.
            return [SheetAttributeFamily[Subject(item)]];
        }
        // Cited attributes are carried over only when every drawn cite is the sheet. All() over no
        // drawn cites is also true, although Grounded already requires at least one.
        return OnTheDrawing(item, input).All(element => element is PackSheet) ? citedAttributes : [];
    }

    /// <summary>True when no rule in the attribute's family states a value the sheet's value matches.</summary>
    private static bool SheetDiffersFromEveryRule(string family, LeashInput input, IReadOnlyList<ConventionValue> rules)
    {
        var attribute = AttributeOfFamily[family];
        var mine = SheetValue(input.Drawing, attribute);
        return !rules.Where(rule => rule.Family == family).Any(rule => SameSheetAttribute(attribute, mine, rule.Value));
    }

    /// <summary>
    /// The rule families a remark's ask reads by — its own kind and subject, not merely its cites: a notes remark
    /// reads only by note-shaped conventions, a tol-kind remark by the general-tolerance family (D2), sizes and
    /// locations by none; a kind outside the list reads as null.
    /// </summary>
    private static IReadOnlySet<string>? RuleFamilies(ReviewItem item, LeashInput input)
    {
        var subject = Subject(item);
        return item.Kind switch
        {
            "missing_note" => new HashSet<string> { "note" }.ToReadOnlySet(),
            "missing_tolerance" => new HashSet<string> { GeneralTolerance }.ToReadOnlySet(),
            "missing_title_entry" => new HashSet<string> { "titleblock_field_filled" }.ToReadOnlySet(),
            "missing_view" => new HashSet<string> { "required_view", "flat_pattern" }.ToReadOnlySet(),
            "missing_table" => (subject.Contains(RevisionWord, StringComparison.Ordinal) ? new HashSet<string> { "revision_table" }
                : subject.Contains(BomWord, StringComparison.Ordinal) || subject.Contains(BillWord, StringComparison.Ordinal) ? new HashSet<string> { BomWord }
                : new HashSet<string> { "revision_table", BomWord }).ToReadOnlySet(),
            "missing_balloon" => new HashSet<string> { BomWord }.ToReadOnlySet(),
            "missing_callout" => new HashSet<string> { "hole_callout_form" }.ToReadOnlySet(),
            "missing_size" or "missing_location" => new HashSet<string>().ToReadOnlySet(),
            "differs_from_standard" => (ReviewItemSubjects.IsSheetAttribute(item.Subject)
                ? new HashSet<string> { SheetAttributeFamily[subject] }
                : OnTheDrawing(item, input).SelectMany(FamiliesOf).ToHashSet(StringComparer.Ordinal)).ToReadOnlySet(),
            _ => null,
        };
    }

    /// <summary>The rule families a printed element speaks to.</summary>
    private static IEnumerable<string> FamiliesOf(PackElement element) => element switch
    {
        PackNote => ["note"],
        PackTitleField => ["titleblock_field"],
        PackTable => ["revision_table", BomWord],
        PackView => ["required_view", "flat_pattern", "scale"],
        PackDimension => ["hole_callout_form", "decimals"],
        PackSheet => SheetAttributeFamily.Values,
        _ => [],
    };

    /// <summary>True when a rule states a value in the remark's asked family.</summary>
    private static bool InFamilies(ConventionValue rule, IReadOnlySet<string> families) =>
        families.Contains(rule.Family) || families.Contains(GeneralTolerance) && rule.Family == "note" && ToleranceText.IsMatch(rule.Value);

    /// <summary>
    /// True when the cited rule is in the remark's asked family and, for an asked title field, names the field —
    /// matched as the team spells it, so a rule naming <c>DrawingTitle</c> backs the remark asking for a title;
    /// a required-view rule must also name the asked view.
    /// </summary>
    private static bool Supports(ReviewItem item, ConventionValue rule, IReadOnlySet<string> families, LeashInput input)
    {
        if (!InFamilies(rule, families))
        {
            return false;
        }
        if (item.Kind == "missing_title_entry")
        {
            return ItemFields(item, input).Any(field => TitleBlockCells.SameField(field, rule.Value));
        }
        return item.Kind != "missing_view" || rule.Family != "required_view"
            || ViewTypeMatches(Subject(item), rule.Value, rule.Value.Contains(FlatWord, StringComparison.OrdinalIgnoreCase), false);
    }

    /// <summary>The drawing's value at one sheet attribute, in the attribute's own vocabulary.</summary>
    private static string? SheetValue(ReviewPack pack, string attribute) => attribute switch
    {
        "paper" => pack.PaperClass,
        "scale" => pack.Sheet.Scale,
        "units" => pack.Sheet.LinearUnit,
        "decimals" => pack.Sheet.Decimals?.ToString(System.Globalization.CultureInfo.InvariantCulture),
        "projection" => pack.Sheet.Projection,
        "drafting_standard" => pack.Sheet.DraftingStandard,
        _ => null,
    };

    /// <summary>
    /// True when the two values name the same attribute, each in its own reading: paper sizes by size and
    /// orientation, scales by ratio, linear units by vocabulary, projections by angle, drafting standards where
    /// a fuller name answers a terse one, and other attributes by their value.
    /// </summary>
    private static bool SameSheetAttribute(string attribute, string? mine, string? theirs)
    {
        // An absent or empty value on either side never counts as the same, so an unset attribute
        // always differs.
        if (mine is not { Length: > 0 } a || theirs is not { Length: > 0 } b)
        {
            return false;
        }
        return attribute switch
        {
            "paper" => SamePaper(a, b),
            "scale" => WrittenScales.StatedIn(a) is { } first && WrittenScales.StatedIn(b) is { } second && Math.Abs(first - second) <= SameRatio * Math.Max(first, second),
            "units" => LinearUnitVocabulary.Canonical(a) != LinearUnitKind.Unknown && LinearUnitVocabulary.Canonical(a) == LinearUnitVocabulary.Canonical(b),
            "projection" => AngleOf(a) is { } angle && angle == AngleOf(b),
            "drafting_standard" => a.Contains(b, StringComparison.OrdinalIgnoreCase) || b.Contains(a, StringComparison.OrdinalIgnoreCase),
            _ => string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase),
        };
    }

    /// <summary>True when two paper values name one size: the size token, and — where both name one — the orientation too.</summary>
    private static bool SamePaper(string mine, string theirs)
    {
        var first = mine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var second = theirs.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Both values are non-empty, so the first token exists unless the value is only spaces,
        // which leaves no token. The orientation is compared only when both values carry a second
        // token: "A3" matches "A3 landscape", but "A3 portrait" does not match "A3 landscape".
        return string.Equals(first[0], second[0], StringComparison.OrdinalIgnoreCase)
            && (first.Length < 2 || second.Length < 2 || string.Equals(first[1], second[1], StringComparison.OrdinalIgnoreCase));
    }

    private static string? AngleOf(string projection) =>
        projection.Contains(FirstAngle, StringComparison.OrdinalIgnoreCase) ? FirstAngle
        : projection.Contains(ThirdAngle, StringComparison.OrdinalIgnoreCase) ? ThirdAngle
        : null;

    /// <summary>
    /// True when the remark faults what the reference presents the same way — the upward excuse, D7. On a drawn
    /// copy every cited element must have its matching counterpart on the other side (Appendix B.12), and no
    /// rule may be cited; a wrong value stated on a cited feature of the copy is never excused. Otherwise a
    /// conflict or redundant remark is excused when the reference carries a cited element of a drawn kind.
    /// </summary>
    private static bool Excused(ReviewItem item, LeashInput input)
    {
        if (!input.HasReference)
        {
            return false;
        }
        // HasReference is assumed to imply a non-null reference. The null check only guards the
        // copy branch; a null here falls through to the conflict/redundant test.
        var reference = input.Reference;  // non-null by the HasReference check
        if (reference is not null)
        {
            if (input.IsADrawnCopy)
            {
                // A wrong value on a cited feature is the publisher's to answer.
                if (item.Kind == "wrong_value" && OnTheDrawing(item, input).OfType<PackFeature>().Any())
                {
                    return false;
                }
                var cited = item.Cites.Select(cite => Element(cite, input)).OfType<PackElement>().ToList();
                // On a copy, a remark whose cites do not resolve to elements, or that cites any
                // rule, is never excused.
                if (cited.Count == 0 || item.Cites.Any(cite => input.Rules.Find(cite) is not null))
                {
                    return false;
                }
                // Each cited element is looked for on the opposite pack: reference elements on the
                // drawing, drawn elements on the reference.
                return cited.All(element => element.IsReference ? Matched(element, reference, input.Drawing) : Matched(element, input.Drawing, reference));
            }
        }
        if (item.Kind is not ("conflict" or "redundant"))
        {
            return false;
        }
        var drawnKinds = OnTheDrawing(item, input).Select(element => element.Kind).ToHashSet();
        return OnTheReference(item, input).Any(element => drawnKinds.Contains(element.Kind));
    }

    /// <summary>
    /// The other pack carries a counterpart of the element's own kind that matches it: a view of the same name
    /// and presentation, a table with the same content, a title field with the same text, or failing those the
    /// same printed text again at least as often.
    /// </summary>
    private static bool Matched(PackElement element, ReviewPack mine, ReviewPack other)
    {
        PackView? counterpart;
        switch (element)
        {
            case PackSheet or PackFeature or PackComponent:
                return false;   // the sheet, features and components are no presentation of their own
            case PackNote { ViewLabel: not null }:
                return false;
            case PackView view:
                counterpart = other.All<PackView>().FirstOrDefault(candidate => string.Equals(candidate.Name, view.Name, StringComparison.OrdinalIgnoreCase));
                return counterpart is not null && ViewsMatch(view, counterpart);
            case PackTable table:
                // Tables from a link template never match.
                return !table.LinkTemplate && TablesMatch(table, mine, other);
            case PackTitleField field:
                return other.All<PackTitleField>().Any(candidate => TitleBlockCells.SameField(candidate.Field, field.Field)
                    && string.Equals(candidate.Printed.Trim(), field.Printed.Trim(), StringComparison.Ordinal));
            default:
                // The printed text must appear on the other pack at least once and at least as
                // often as on this one. For example, a dimension printed twice here and once there
                // is not matched.
                return element.PrintsText && Printing(other, element.Kind, element.Printed.Trim()) > 0
                    && Printing(other, element.Kind, element.Printed.Trim()) >= Printing(mine, element.Kind, element.Printed.Trim());
        }
    }

    /// <summary>True when two views show the same presentation: the same outline within tolerance, the same display, and the same edge and center-line marks (D7).</summary>
    private static bool ViewsMatch(PackView view, PackView counterpart) =>
        Within(view.WidthMm, counterpart.WidthMm) && Within(view.HeightMm, counterpart.HeightMm)
        && string.Equals(view.Display, counterpart.Display, StringComparison.OrdinalIgnoreCase)
        && view.Edges == counterpart.Edges && view.CentreLines == counterpart.CentreLines;

    /// <summary>True when both measured values are present and agree within the 0.1 relative outline tolerance (D7).</summary>
    private static bool Within(double? mine, double? theirs)
    {
        // The tolerance is relative to the other side's value. For example, 105 mm against 100 mm
        // gives 0.05, which matches, and 111 against 100 gives 0.11, which does not. A missing or
        // zero reference width never matches.
        return mine is { } a && theirs is { } b && b > 0 && Math.Abs(a - b) / b <= SameOutline;
    }

    /// <summary>True when the other pack holds, outside link templates, at least as many tables of the same signature as this pack.</summary>
    private static bool TablesMatch(PackTable table, ReviewPack mine, ReviewPack other)
    {
        var inOther = other.All<PackTable>().Count(candidate => !candidate.LinkTemplate && candidate.Signature == table.Signature);
        // Tables in link templates on this pack still count toward the number the other pack must
        // reach.
        return inOther > 0 && inOther >= mine.All<PackTable>().Count(candidate => candidate.Signature == table.Signature);
    }

    /// <summary>
    /// A missing-callout remark citing a drawn dimension that already prints a callout is about that callout's
    /// value, so it is rekinded as <c>wrong_value</c>.
    /// </summary>
    private static ReviewItem Rekinded(ReviewItem item, LeashInput input) =>
        item.Kind == "missing_callout" && OnTheDrawing(item, input).OfType<PackDimension>().Any(PrintsACallout)
            ? item with { Kind = "wrong_value" }
            : item;

    /// <summary>True when the printed diameter is itself the hole callout's head or a leader that dresses one.</summary>
    private static bool PrintsACallout(PackDimension dimension) =>
        dimension.IsHoleCallout || (dimension.Type == "diameter" || dimension.Diametric) && PackText.ReadsAsACallout(dimension.Printed);

    /// <summary>True when a cited drawn dimension prints exactly the callout symbols of one of the reference's hole callouts (B.33).</summary>
    private static bool RekindedCalloutIsTheReferences(ReviewItem item, LeashInput input)
    {
        if (!input.HasReference || input.Reference is null)
        {
            return false;
        }
        var theirs = input.Reference.All<PackDimension>().Where(dimension => dimension.IsHoleCallout)
            .Select(dimension => PackText.CalloutSymbols(dimension.Printed)).ToList();
        var mine = OnTheDrawing(item, input).OfType<PackDimension>().Select(dimension => PackText.CalloutSymbols(dimension.Printed));
        // A dimension printing no callout symbols is never matched, so an empty symbol set cannot
        // equal an empty one on the reference.
        return mine.Any(form => form.Count > 0 && theirs.Any(form.SetEquals));
    }

    /// <summary>A written scale asked where every cited view is pictorial (D7 R15): the scales of pictorial views are inert, so the question is unanswerable.</summary>
    private static bool ScalesAPictorialView(ReviewItem item, LeashInput input)
    {
        if (Subject(item) != "scale")
        {
            return false;
        }
        var cited = OnTheDrawing(item, input).OfType<PackView>().ToList();
        // A remark that cites no views is never caught here.
        return cited.Count > 0 && cited.All(view => view.Pictorial);
    }

    /// <summary>
    /// True when a remark on a sheet read as released falls outside the chosen scope: under
    /// <see cref="ReleasedSheetScope.PartContradictions"/> every remark but a contradiction with the part, and
    /// under <see cref="ReleasedSheetScope.OwnPrecedent"/> every missing-kind or <c>differs_from_standard</c>
    /// remark. Never on a copy or a reference reading.
    /// </summary>
    private static bool OutsideTheReleasedSheetScope(ReviewItem item, LeashInput input)
    {
        if (!input.ReadAsReleased)
        {
            return false;
        }
        return input.Options.ReleasedSheetScope switch
        {
            ReleasedSheetScope.PartContradictions => !ContradictsThePart(item, input),
            ReleasedSheetScope.OwnPrecedent =>
                // The sheet's own precedent answers for its absences and its departures from the standard.
                ReviewItemKinds.IsMissing(item.Kind) || item.Kind == "differs_from_standard",
            _ => false,
        };
    }

    /// <summary>True when the remark is of a contradiction kind and a cited part feature is proven to contradict a cited printed element.</summary>
    private static bool ContradictsThePart(ReviewItem item, LeashInput input)
    {
        if (!ContradictionKinds.Contains(item.Kind, StringComparer.Ordinal))
        {
            return false;
        }
        var cited = OnTheDrawing(item, input).ToList();
        // The remark contradicts the part only when some cited feature is proven against some
        // cited printed element; a remark citing features alone never qualifies.
        return cited.OfType<PackFeature>().ToList().Any(feature => cited.Where(element => element is not PackFeature)
            .Any(printed => PartContradictions.Proven(feature, printed, input.Drawing)));
    }

    /// <summary>
    /// True when the remark's kind is in the vocabulary, every cite resolves — to an element of either pack, a
    /// convention, or a measured group (methodology R1) — and at least one cite lands on the drawing.
    /// </summary>
    private static bool Grounded(ReviewItem item, LeashInput input) =>
        ReviewItemKinds.All.Contains(item.Kind, StringComparer.Ordinal)
        && item.Cites.All(cite => Element(cite, input) is not null || input.Rules.Find(cite) is not null
            || input.Measured.Groups.Any(group => group.Id == cite))
        && OnTheDrawing(item, input).Any();

    /// <summary>True when the asked kind sits in a profile section the drawing does not hold complete.</summary>
    private static bool MissingFromAnIncompleteSection(ReviewItem item, LeashInput input) =>
        SectionOf.TryGetValue(item.Kind, out var section) && !input.Drawing.IsComplete(section);

    /// <summary>True when the cited features already carry the sizes or callouts the remark asks for.</summary>
    private static bool AlreadySized(ReviewItem item, LeashInput input)
    {
        if (item.Kind is not ("missing_size" or "missing_callout"))
        {
            return false;
        }
        var features = CitedFeatures(item, input).ToList();
        // A remark that cites no feature is never dropped as already sized.
        return features.Count > 0 && features.All(feature => feature.Coverage != Coverage.NotSized);
    }

    /// <summary>True when a cited feature's class disproves what the remark asks for.</summary>
    private static bool NotAHole(ReviewItem item, LeashInput input)
    {
        var classes = CitedFeatures(item, input).Select(feature => feature.Class).ToHashSet(StringComparer.Ordinal);
        return item.Kind == "missing_callout" && classes.Overlaps(NotHoleClasses)
               || item.Kind == "missing_size" && classes.Overlaps(NotSizeClasses);
    }

    /// <summary>True when the asked fact requires geometry the sheet alone cannot supply.</summary>
    private static bool NeedsThePart(ReviewItem item, LeashInput input) =>
        !input.Drawing.PartLoaded
        && (NeedThePart.Contains(item.Kind, StringComparer.Ordinal) || OnTheDrawing(item, input).OfType<PackFeature>().Any());

    /// <summary>
    /// True when the remark asks an assembly drawing for part detail — sizes, locations, callouts, notes or a
    /// section view — the counterpart of <see cref="NeedsThePart"/>, firing on an assembly alone.
    /// </summary>
    private static bool AsksAnAssemblyForDetail(ReviewItem item, LeashInput input) =>
        input.Drawing.IsAssembly
        && (AssemblyDetail.Contains(item.Kind, StringComparer.Ordinal)
            || (item.Kind == "missing_view" && Subject(item).Contains(SectionWord, StringComparison.Ordinal)));

    /// <summary>
    /// True when a <c>redundant</c> remark cites a genuine pair: two or more dimensions of one value at the
    /// carried precision, or two or more notes of one text, attached to the same non-empty edge set.
    /// </summary>
    private static bool RedundantPair(ReviewItem item, LeashInput input)
    {
        var cited = OnTheDrawing(item, input).Where(element => element is PackDimension or PackNote).ToList();
        if (cited.Count < 2)
        {
            return false;
        }
        var dimensions = cited.OfType<PackDimension>().ToList();
        var notes = cited.OfType<PackNote>().ToList();
        if (notes.Count == 0)
        {
            // Equal at the carried precision — the printed sheet's own figures; carried-only callouts read as null.
            return dimensions.Select(dimension => dimension.Value is { } value ? Math.Round(value, ValueDecimals) : double.NaN)
                       .Distinct().Count() == 1 && !double.IsNaN(dimensions[0].Value ?? double.NaN)
                   && OnTheSameEdges(dimensions.Select(dimension => ReviewPack.EdgesOf(dimension.Attachments)).ToList());
        }
        // A mix of dimensions and notes is never a pair.
        return dimensions.Count == 0
               && notes.Select(note => note.Printed.Trim().ToLowerInvariant()).Distinct().Count() == 1
               && OnTheSameEdges(notes.Select(note => ReviewPack.EdgesOf(note.Attachments)).ToList());
    }

    /// <summary>True when every member carries the same edge set and that set is non-empty.</summary>
    private static bool OnTheSameEdges(IReadOnlyList<IReadOnlySet<string>> edges) =>
        edges[0].Count > 0 && edges.Skip(1).All(other => other.SetEquals(edges[0]));

    private static bool OneLine(ReviewItem item) =>
        !string.IsNullOrWhiteSpace(item.Line) && item.Line.Length <= 90 && item.Line.IndexOfAny(PackText.LineBreakChars) < 0;

    /// <summary>
    /// True when an already-shown remark asks the same kind about the same elements, or a finished measured rule
    /// already covers them — nothing left to ask.
    /// </summary>
    private static bool Duplicated(ReviewItem item, LeashInput input, IReadOnlyList<ShownItem> shown)
    {
        var cites = item.Cites.ToHashSet(StringComparer.Ordinal);
        // Duplicates are matched on the same kind and the same cite set, in any order. Only
        // remarks already shown count, never dropped ones.
        if (shown.Any(other => other.Item.Kind == item.Kind && other.Item.Cites.ToHashSet(StringComparer.Ordinal).SetEquals(cites)))
        {
            return true;
        }
        if (!CoveredByMeasured.TryGetValue(item.Kind, out var families))
        {
            return false;
        }
        if (item.Kind == "wrong_value" && !OnTheDrawing(item, input).Any(element => element is PackTitleField or PackNote))
        {
            return false;   // a measured placeholder concerns a title cell or a note; a figure's value is its own ask
        }

        var drawn = OnTheDrawing(item, input).Select(element => element.Id).ToHashSet(StringComparer.Ordinal);
        // A measured group of a covering kind that shares any one drawn cite is enough.
        return input.Measured.Groups.Any(group => families.Contains(group.Kind.Name, StringComparer.Ordinal) && group.Cites.Any(drawn.Contains));
    }

    /// <summary>True when the remark faults nothing checkable: a verb that only appears, or cites nothing but the sheet envelope.</summary>
    private static bool Vague(ReviewItem item, LeashInput input)
    {
        if (VagueVerbs.Appear(item.Line))
        {
            return true;
        }
        var cited = item.Cites.Select(cite => Element(cite, input)).ToList();
        // Only remarks whose cites all resolve to sheets or views go on to the envelope test; an
        // unresolved cite is null and ends the test.
        if (cited.Count == 0 || !cited.All(element => element is PackSheet or PackView))
        {
            return false;
        }
        if (item.Kind == "missing_view")
        {
            return false;
        }
        if (item.Kind == "differs_from_standard" && ReviewItemSubjects.IsSheetAttribute(item.Subject))
        {
            return false;
        }
        // On a drawn copy, a differs_from_standard remark that cites a drawn view beside the
        // reference view of the same name is not vague.
        return !input.IsADrawnCopy || item.Kind != "differs_from_standard" || !ViewBesideItsReferenceView(cited);
    }

    /// <summary>
    /// True when the cited views include a reference view named like a cited drawn view (B.36), names compared
    /// without regard to case.
    /// </summary>
    private static bool ViewBesideItsReferenceView(IReadOnlyList<PackElement?> cited)
    {
        var drawn = cited.OfType<PackView>().Where(view => !view.IsReference).Select(view => view.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return cited.OfType<PackView>().Any(view => view.IsReference && drawn.Contains(view.Name));
    }

    /// <summary>True when the missing title field asks for a sign-off to be filled rather than faulting a detail of it.</summary>
    private static bool AsksForASignOff(ReviewItem item, LeashInput input) =>
        item.Kind == "missing_title_entry" && ItemFields(item, input).Any(TitleBlockFieldNormalizer.IsApprovalSignoffField);

    /// <summary>The title fields the remark cites on the drawing, or — citing none — the trimmed subject.</summary>
    private static IReadOnlyList<string> ItemFields(ReviewItem item, LeashInput input)
    {
        var cited = OnTheDrawing(item, input).OfType<PackTitleField>().Select(field => field.Field).ToList();
        // When no title field is cited, the subject is used instead, trimmed. An empty or null
        // subject gives no fields, so neither the title-field evidence nor the sign-off test can
        // fire.
        return cited.Count > 0 ? cited : item.Subject is { Length: > 0 } subject ? [subject.Trim()] : [];
    }
}
