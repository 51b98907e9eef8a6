using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Decides which imported dimensions a view keeps, by identity and by what a dimension is for.
///
/// Spare copies of one dimension are removed first: the same hole callout, the same model
/// attachment, the same text, or the same model dimension imported more than once. Dimensions of
/// a type the standard never draws, and straight measurements longer than the part can contain,
/// are removed as well.
///
/// Only then is a view pruned against its budget. Each remaining dimension is classified by
/// intent, and the lowest-priority intent is removed first. The overall envelope and dimensions
/// on emphasised features are never removed for the budget.
/// </summary>
public static class DimensionReducer
{
    /// <summary>
    /// What a dimension is for, ordered from the first to be pruned to the last.
    /// </summary>
    public enum DimensionIntent
    {
        /// <summary>
        /// Unknown sorts below Location, so a dimension of an unrecognised type is the first to be
        /// pruned for the budget.
        /// </summary>
        Unknown = 0,

        /// <summary>Where a feature sits; pruned first.</summary>
        Location = 1,

        /// <summary>How large a non-hole feature is.</summary>
        FeatureSize = 2,

        /// <summary>An angle between entities.</summary>
        Angle = 3,

        /// <summary>A hole's diameter or depth callout.</summary>
        HoleCallout = 4,

        /// <summary>The part's overall length/width/height; never pruned for the budget.</summary>
        Envelope = 5,
    }

    /// <summary>
    /// The value an imported dimension must reach, as a fraction of a view's longest linear
    /// dimension, to be called the overall envelope rather than a location. Used only when no
    /// model extents are known.
    /// </summary>
    public const double EnvelopeValueFraction = 0.75;

    /// <summary>Tolerance for equal diameter values, in the model's base unit.</summary>
    public const double ValueTolerance = 0.0001;

    /// <summary>
    /// The decimal place millimetre sizes are rounded to before being compared.
    /// </summary>
    private const int MillimetreBucketDigits = 2;

    /// <summary>
    /// The largest share of a view's imported dimensions the off-standard rule may remove.
    /// Past this bound the rule is withheld with a warning instead of applied.
    /// </summary>
    public const double MaxOffStandardRemovalFraction = 1d / 3d;

    /// <summary>
    /// How many off-standard dimensions the rule may always remove, however small the view.
    /// </summary>
    public const int MinOffStandardRemoval = 2;

    /// <summary>
    /// How close, relative to the evidence, a dimension value must be to a piece of model
    /// geometry (a hole diameter, an extent) to count as that geometry.
    /// </summary>
    public const double GeometryMatchTolerance = 0.01;

    /// <summary>
    /// How far a straight measurement may exceed the part's bounding diagonal before it is
    /// taken for a modelling parameter rather than a size.
    /// </summary>
    public const double EnvelopeOvershootTolerance = 0.5;

    /// <summary>A quantity prefix a callout already carries, "6X" or "2 X".</summary>
    private static readonly Regex QuantityPrefix =
        new(@"^\s*(?<n>\d+)\s*[xX](?!\s*\d)", RegexOptions.Compiled);

    /// <summary>
    /// Tokens that mark a callout's text as a hole wizard's rendered hole.
    /// </summary>
    private static readonly Regex HoleCalloutToken =
        new(@"<HOLE-DEPTH>|\bTHRU\b|\bTAP\b|\bNPT\b|<HOLE-SPOT>|<HOLE-THRU>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The dimension types whose value is a single straight distance, and so cannot exceed
    /// the largest distance the part contains.
    /// </summary>
    private static readonly string[] StraightLineDimensionTypes =
        new[] { "linear", "ordinate" };

    /// <summary>True when a callout's text is a hole wizard's rendered hole.</summary>
    public static bool StatesAHoleCallout(string text) =>
        !string.IsNullOrWhiteSpace(text) && HoleCalloutToken.IsMatch(text);

    /// <summary>The quantity a callout declares, with its prefix; 1 when it declares none.</summary>
    private static int StatedQuantity(string text)
    {
        // The lookahead stops an X followed by a digit from counting as a quantity, so "2 X 3"
        // states none and reads as 1. When the digits after a match cannot be read as a count, the
        // quantity is also 1.
        var match = QuantityPrefix.Match(text ?? "");
        return match.Success && NumberTokens.TryReadCount(match.Groups["n"].Value, out var one) ? one : 1;
    }

    /// <summary>
    /// True when a callout states a quantity large enough to cover <paramref name="instances"/>
    /// copies — "6X" covers six; a bare diameter covers one, and so covers none of them.
    /// </summary>
    public static bool CoversAGroup(string text, int instances)
    {
        // A single instance is never a group. Only a stated quantity of at least `instances`
        // covers them, so "4X" covers 2 to 4 instances and a bare ".257" covers none.
        return !string.IsNullOrWhiteSpace(text) && instances >= 2 && StatedQuantity(text) >= instances;
    }

    /// <summary>
    /// The identity a hole callout is filed under: the hole feature it measures plus its text
    /// without a quantity prefix, so "6X .257" and ".257" on one feature are the same hole.
    /// Null for anything that is not a hole callout on a known feature.
    /// </summary>
    public static string? HoleCalloutIdentity(Candidate candidate)
    {
        if (!candidate.IsHoleCallout ||
            string.IsNullOrWhiteSpace(candidate.HoleFeature))
        {
            return null;
        }

        // The quantity prefix is removed before keying. This way "6X .257" and ".257" on one hole
        // feature share an identity, and the larger quantity can be chosen among them.
        var text = QuantityPrefix.Replace((candidate.Text ?? "").Trim(), "").Trim();
        // A callout whose whole text was the prefix has nothing left to identify it, so it gets no
        // identity rather than an empty one.
        return text.Length == 0 ? null : candidate.HoleFeature + "|" + text;
    }

    /// <summary>
    /// The hole-wizard feature a hole is drilled by, or null when none of the attachments
    /// names one.
    ///
    /// Each attachment's adjacent features are paired with their types, and its own feature is
    /// considered last.
    /// </summary>
    public static string? HoleWizardFeatureOf(IEnumerable<DdmAttachment> attached) =>
        attached.Select(HoleWizardOwning).FirstOrDefault(owner => owner != null);

    /// <summary>One attachment's drilling feature, prefixed with its component when it has one.</summary>
    private static string? HoleWizardOwning(DdmAttachment entity)
    {
        // Zip pairs names with types only up to the shorter list. The attachment's own feature is
        // appended last, so an adjacent hole-wizard feature wins over it.
        var owner = entity.AdjacentFeatures
            .Zip(entity.AdjacentFeatureTypes)
            .Append((entity.Feature ?? "", entity.FeatureType ?? ""))
            .FirstOrDefault(owner => !string.IsNullOrWhiteSpace(owner.Item1) &&
                                    HoleStrategyClassifier.IsHoleWizard(owner.Item2))
            .Item1;
        if (string.IsNullOrWhiteSpace(owner))
            return null;

        // The component prefix keeps same-named features in different components apart.
        return string.IsNullOrWhiteSpace(entity.Component) ? owner : entity.Component + "/" + owner;
    }

    /// <summary>
    /// The identity a dimension is counted under across views.
    ///
    /// A hole callout is filed under its hole identity together with the quantity it states;
    /// a dimension bound to a model attachment other than a sketch line under that attachment;
    /// anything else under its model dimension name.
    /// </summary>
    public static string? CrossViewIdentity(Candidate candidate)
    {
        // How many holes the callout states is part of its identity.
        var hole = HoleCalloutIdentity(candidate);
        // The stated quantity is part of the identity, so across views "6X .257" and ".257" on one
        // hole count as two identities. Within one view, RemoveDuplicates merges them.
        if (hole != null)
            return $"hole|{StatedQuantity(candidate.Text)}|{hole}";

        // A dimension bound to a model edge is one dimension however its text was written.
        if (!string.IsNullOrEmpty(candidate.AttachmentKey) && !candidate.LocatesASketchLine)
            return "edge|" + candidate.Type + "|" + candidate.AttachmentKey;

        // A dimension with none of the three identities is not counted across views.
        return string.IsNullOrWhiteSpace(candidate.FullName) ? null : "model|" + candidate.FullName;
    }

    /// <summary>
    /// Removes spares in place: the same hole callout, the same attachment, the same text on
    /// an unattached dimension, and the same model dimension imported twice.
    /// </summary>
    private static void RemoveDuplicates(List<Candidate> alive, ReductionPlan plan)
    {
        // Hole callouts: the same hole, imported from several models. Among a group the
        // largest stated quantity wins and ties keep the earliest.
        foreach (var callouts in alive
                     .Select(d => (d, id: HoleCalloutIdentity(d)))
                     .Where(entry => entry.id != null)
                     .GroupBy(entry => entry.id!, StringComparer.OrdinalIgnoreCase)
                     .Select(group => group.Select(entry => entry.d).ToList())
                     .Where(group => group.Count > 1)
                     .ToList())
        {
            // The callout with the largest stated quantity is kept; on a tie, the lowest Index is
            // kept. The input was sorted by Index, so this is the earliest import.
            var kept = callouts.OrderByDescending(d => StatedQuantity(d.Text)).ThenBy(d => d.Index).First();
            foreach (var spare in callouts.Where(d => !ReferenceEquals(d, kept)))
            {
                alive.Remove(spare);
                plan.Deletions.Add(new Deletion
                {
                    Candidate = spare,
                    Reason = $"duplicate of {Describe(kept)} — the same hole of '{kept.HoleFeature}' is " +
                             "already called out in this view",
                });
            }
        }

        // The same model attachment imported more than once. The first is kept.
        var seen = new Dictionary<string, Candidate>(StringComparer.Ordinal);
        // Iterates over a copy because entries are removed from `alive` inside the loop. The same
        // applies to each later `ToList()` before a removal.
        foreach (var d in alive.ToList())
        {
            if (string.IsNullOrEmpty(d.AttachmentKey))
            {
                continue;
            }

            // The type is part of the key, so a linear and an angular dimension on one attachment
            // are both kept.
            var key = d.Type + "|" + d.AttachmentKey;
            if (seen.TryGetValue(key, out var kept))
            {
                alive.Remove(d);
                plan.Deletions.Add(new Deletion
                {
                    Candidate = d,
                    Reason = "duplicate of " + Describe(kept) + " — the same edge is already dimensioned in this view",
                });
            }
            else
            {
                seen[key] = d;
            }
        }

        // Unattached dimensions with the same text. Callouts that state a quantity are left
        // to the quantity passes.
        var bare = new Dictionary<string, Candidate>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in alive.ToList())
        {
            var text = (d.Text ?? "").Trim();
            // Text stating a quantity of 2 or more is skipped here and left to the quantity
            // passes. Attached dimensions were already handled by the attachment pass.
            if (text.Length == 0 || CoversAGroup(text, 2) || !string.IsNullOrEmpty(d.AttachmentKey))
            {
                continue;
            }

            // Keyed by type too: a linear and a radial with the same text are different
            // quantities.
            var key = d.Type + "|" + text;

            if (bare.TryGetValue(key, out var kept))
            {
                alive.Remove(d);
                plan.Deletions.Add(new Deletion
                {
                    Candidate = d,
                    Reason = "duplicate of " + Describe(kept) + " — this view already states " + text,
                });
            }
            else
            {
                bare[key] = d;
            }
        }

        // The same model dimension, by its imported name.
        var named = new Dictionary<string, Candidate>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in alive.ToList())
        {
            var model = d.FullName;
            if (string.IsNullOrWhiteSpace(model))
            {
                continue;
            }

            // Names are compared ignoring case, so two imports whose names differ only in case
            // count as the same model dimension.
            if (named.TryGetValue(model, out var first))
            {
                alive.Remove(d);
                plan.Deletions.Add(new Deletion
                {
                    Candidate = d,
                    Reason = "duplicate of " + Describe(first) + " — the same model dimension " +
                             "was imported into this view twice",
                });
            }
            else
            {
                named[model] = d;
            }
        }
    }

    /// <summary>
    /// Removes duplicates only, without the off-standard, geometry and budget passes of
    /// <see cref="Reduce"/>.
    /// </summary>
    public static ReductionPlan ReduceDuplicates(IReadOnlyList<Candidate> dims)
    {
        if (dims == null) throw new ArgumentNullException(nameof(dims));

        var plan = new ReductionPlan();
        // Sorting by Index fixes which copy counts as "first" in every pass. The earliest import
        // is the one kept.
        var alive = dims.OrderBy(d => d.Index).ToList();

        RemoveDuplicates(alive, plan);
        // This runs after RemoveDuplicates, so each size group here contains only distinct
        // dimensions.
        RemoveWhatAQuantityCalloutStates(alive, plan);

        plan.Kept.AddRange(alive);
        return plan;
    }

    /// <summary>
    /// Among dimensions of one type and one millimetre size, keeps the one whose callout
    /// states a quantity covering the rest — or, failing that, a hole callout — and removes
    /// the others. A group with neither is kept whole and reported.
    /// </summary>
    private static void RemoveWhatAQuantityCalloutStates(List<Candidate> alive, ReductionPlan plan)
    {
        foreach (var group in alive
                     .Where(d => d.SystemValueMm.HasValue)
                     .GroupBy(d => (d.Type, value: Math.Round(d.SystemValueMm!.Value, MillimetreBucketDigits)))
                     .Where(g => g.Count() > 1)
                     .ToList())
        {
            var members = group.ToList();
            // The keeper must cover the others, not itself, so in a group of 4 a "3X" callout is
            // enough. A hole callout with no quantity is the fallback keeper.
            var callout = members.FirstOrDefault(d => CoversAGroup(d.Text, members.Count - 1)) ??
                          members.FirstOrDefault(d => d.IsHoleCallout);
            if (callout == null)
            {
                // Without a keeper the whole group stays, because removing any member could drop a
                // size nobody else states.
                plan.Warnings.Add(
                    $"{members.Count} {group.Key.Item1} dimension(s) state the same size and none of them " +
                    "covers the rest: " +
                    string.Join("; ", members.Select(d => $"'{d.Text}' value={d.Value?.ToString("0.#####") ?? "unread"} callout={d.IsHoleCallout}")));
                continue;
            }

            foreach (var spare in members.Where(d => !ReferenceEquals(d, callout)))
            {
                alive.Remove(spare);
                plan.Deletions.Add(new Deletion
                {
                    Candidate = spare,
                    Reason = "already stated by " + Describe(callout) + ", whose callout gives the quantity",
                });
            }
        }
    }

    /// <summary>
    /// The diagonal of the part's bounding box — the longest straight distance it can
    /// contain — or null when fewer than two extents or no positive extent was recorded.
    /// </summary>
    public static double? BoundingDiagonal(IReadOnlyList<double>? extents)
    {
        // One extent gives no diagonal, and neither does a list whose extents are all zero or
        // negative. Non-positive extents are skipped in the sum.
        if (extents == null || extents.Count < 2)
        {
            return null;
        }

        // Extents of 3, 4 and 0 give sqrt(9 + 16) = 5.
        var sum = extents.Where(extent => extent > 0).Sum(extent => extent * extent);
        return sum > 0 ? Math.Sqrt(sum) : null;
    }

    /// <summary>
    /// Remove omitted, off-standard, impossible and duplicate dimensions, then classify by
    /// intent and prune to <paramref name="maxDims"/>.
    ///
    /// <paramref name="observedTypes"/> is the set of dimension-type names the source drawings
    /// actually carry. When present, an imported angular or radial dimension of a type never
    /// observed there is scoped out as off-standard. Null means no standard, and nothing is
    /// removed for that reason.
    /// </summary>
    public static ReductionPlan Reduce(
        IReadOnlyList<Candidate> dims,
        int maxDims,
        IReadOnlyList<string>? observedTypes = null,
        IReadOnlyList<double>? modelExtents = null,
        IReadOnlyList<double>? holeDiameters = null,
        IReadOnlyList<string>? emphasisedFeatures = null,
        IReadOnlyList<string>? omittedFeatures = null,
        bool showsTheBlank = false)
    {
        if (dims == null) throw new ArgumentNullException(nameof(dims));

        var plan = new ReductionPlan();
        var alive = dims.OrderBy(d => d.Index).ToList();

        // Features named to be left undimensioned lose all their dimensions.
        var omitted = FeatureSet(omittedFeatures);
        var emphasised = FeatureSet(emphasisedFeatures);
        // Omitted features are removed before any other pass, so their dimensions never act as
        // keepers for duplicates.
        foreach (var d in alive.ToList().Where(d => Owns(d, omitted)))
        {
            alive.Remove(d);
            plan.Deletions.Add(new Deletion
            {
                Candidate = d,
                Reason = $"'{d.OwningFeature}' was named among the features to leave undimensioned",
            });
        }

        if (observedTypes is { Count: > 0 })
        {
            // Type names are matched by substring, ignoring case. An observed "RadialDimension"
            // satisfies "radial".
            bool Any(params string[] tokens) => observedTypes.Any(
                t => tokens.Any(tok => t.IndexOf(tok, StringComparison.OrdinalIgnoreCase) >= 0));

            // Angular and radial dimensions whose type the standard never draws.
            var offCandidates = alive.ToList().Where(d =>
            {
                var type = (d.Type ?? "").ToLowerInvariant();
                // && binds tighter than ||, so each type is checked against its own pair of
                // tokens.
                return type == "angular" && !Any("angular", "angle") ||
                       type == "radial" && !Any("radial", "radius");
            }).ToList();

            // The rule may always remove a couple of dimensions, but never more than a third
            // of a larger view; past that it is withheld and reported.
            var floor = Math.Max(MinOffStandardRemoval, (int)Math.Floor(alive.Count * MaxOffStandardRemovalFraction));
            // The rule is all or nothing: either every off-standard candidate goes, or none does.
            if (offCandidates.Count > 0 && offCandidates.Count <= floor)
            {
                foreach (var d in offCandidates)
                {
                    alive.Remove(d);
                    plan.Deletions.Add(new Deletion
                    {
                        Candidate = d,
                        Reason = $"this standard's views of this role never carry " +
                                 $"{(d.Type ?? "").ToLowerInvariant()} dimensions — off-standard import removed",
                    });
                }
            }
            else if (offCandidates.Count > floor)
            {
                plan.Warnings.Add(
                    $"the learned standard would strip {offCandidates.Count} of {alive.Count} imported " +
                    "dimension(s) as off-standard — that is more than this part's geometry " +
                    "can spare, so the rule was not applied; review the standard's dimension-type vocabulary");
            }
        }

        // An angle the caller judged this view not to show.
        foreach (var d in alive.ToList().Where(d => d.ShowsItsAngle == false && IsAngular(d)))
        {
            alive.Remove(d);
            plan.Deletions.Add(new Deletion
            {
                Candidate = d,
                Reason = $"this view sees its {d.Value:0.##}° angle edge-on or foreshortened, so the lines it measures " +
                         "do not show that angle here",
            });
        }

        // A straight measurement longer than the part's bounding diagonal cannot be a size.
        if (!showsTheBlank)
        {
        var diagonal = BoundingDiagonal(modelExtents);
        if (diagonal is double maximum)
        {
            foreach (var d in alive.ToList().Where(d =>
                Array.IndexOf(StraightLineDimensionTypes, (d.Type ?? "").ToLowerInvariant()) >= 0 &&
                d.Value is double value && Math.Abs(value) > maximum + EnvelopeOvershootTolerance))
            {
                alive.Remove(d);
                plan.Deletions.Add(new Deletion
                {
                    Candidate = d,
                    Reason = $"{Math.Abs(d.Value!.Value):0.###} is longer than the part's {maximum:0.###} " +
                             "bounding diagonal — no straight measurement on this part can be that long, " +
                             "so this states a modelling parameter rather than a size",
                });
            }
        }
        }

        RemoveDuplicates(alive, plan);

        // Equal diameters are one hole group only when a callout among them states a quantity
        // covering all of them; otherwise all are kept.
        foreach (var group in alive
                     .Where(d => string.Equals(d.Type, "diameter", StringComparison.OrdinalIgnoreCase) && d.Value.HasValue)
                     .GroupBy(d => Math.Round(d.Value!.Value / ValueTolerance))
                     .Where(g => g.Count() > 1)
                     .ToList())
        {
            // The keeper's quantity must reach the full group count, including itself. For 3 equal
            // diameters, "3X" qualifies and "2X" does not. Ties go to the lowest Index.
            var keep = group.OrderBy(d => d.Index).FirstOrDefault(d => CoversAGroup(d.Text, group.Count()));
            if (keep == null)
            {
                plan.Warnings.Add(
                    $"{group.Count()} dimension(s) share ⌀{group.First().Value:0.###} on different features and " +
                    "no callout states a quantity — all were kept, because equal size is not proof of one hole group");
                continue;
            }

            foreach (var spare in group.Where(d => !ReferenceEquals(d, keep)))
            {
                alive.Remove(spare);
                plan.Deletions.Add(new Deletion
                {
                    Candidate = spare,
                    Reason = $"covered by {Describe(keep)}, whose callout states the quantity for all {group.Count()} instances",
                });
            }
        }

        // Over budget: prune lowest-priority intent first, latest first within an intent. The
        // envelope and dimensions on emphasised features are never offered up.
        if (alive.Count > maxDims && maxDims >= 0)
        {
            // The longest linear value is measured after the earlier passes. With none left it is
            // 0, and Classify then never calls a linear dimension the envelope by proportion.
            var maxLinear = alive
                .Where(d => string.Equals(d.Type, "linear", StringComparison.OrdinalIgnoreCase) && d.Value.HasValue)
                .Select(d => d.Value!.Value)
                .DefaultIfEmpty(0d)
                .Max();

            // Intents are classified once, before any removal. Pruning goes in ascending enum
            // order (Unknown, Location, FeatureSize, Angle, HoleCallout), and within one intent
            // the latest Index goes first.
            var prunable = alive
                .Select(d => (d, intent: Classify(d, maxLinear, modelExtents, holeDiameters)))
                .Where(x => x.intent != DimensionIntent.Envelope && !Owns(x.d, emphasised))
                .OrderBy(x => x.intent)
                .ThenByDescending(x => x.d.Index)
                .ToList();

            // Envelope and emphasised dimensions are exempt, so the view can stay over budget. The
            // warning is raised only when emphasis is in play. An over-budget envelope alone stays
            // silent.
            if (alive.Count - prunable.Count > maxDims && emphasised.Count > 0)
            {
                plan.Warnings.Add(
                    $"the features named for emphasis fill the view's budget of {maxDims} on their own, " +
                    "so nothing else could be dropped to make room");
            }

            foreach (var (d, intent) in prunable)
            {
                // The check runs before each removal, so pruning stops exactly at the budget or
                // when the prunable list runs out.
                if (alive.Count <= maxDims)
                {
                    break;
                }

                alive.Remove(d);
                plan.Deletions.Add(new Deletion
                {
                    Candidate = d,
                    Reason = $"over the view budget ({maxDims}) — lowest-priority intent '{IntentToken(intent)}' dropped first",
                });
            }
        }

        plan.Kept.AddRange(alive);
        return plan;
    }

    /// <summary>A model-space dimension is angular; its value is an angle, not a length.</summary>
    private static bool IsAngular(Candidate d) =>
        string.Equals(d.Type, "angular", StringComparison.OrdinalIgnoreCase);

    /// <summary>Feature names as a case-insensitive set, or empty for none named.</summary>
    private static HashSet<string> FeatureSet(IReadOnlyList<string>? names) => names is { Count: > 0 }
        ? new HashSet<string>(names.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
              StringComparer.OrdinalIgnoreCase)
        : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// True when a dimension's owning feature is one of the named features.
    /// </summary>
    private static bool Owns(Candidate d, HashSet<string> features)
    {
        // An empty set owns nothing, so omission and emphasis rules do nothing when no features
        // are named.
        if (features.Count == 0 || string.IsNullOrEmpty(d.OwningFeature))
        {
            return false;
        }

        // Matching is by exact name ignoring case. Names were trimmed in FeatureSet, but
        // OwningFeature is not trimmed.
        return features.Contains(d.OwningFeature);
    }

    /// <summary>
    /// Classify one dimension by what it is *for*.
    ///
    /// Evidence from the model (hole diameters, extents) is checked before textual markers
    /// and value proportions.
    /// </summary>
    public static DimensionIntent Classify(
        Candidate d,
        double maxLinearValue,
        IReadOnlyList<double>? modelExtents = null,
        IReadOnlyList<double>? holeDiameters = null)
    {
        var type = (d.Type ?? "").ToLowerInvariant();
        var text = d.Text ?? "";
        var feature = d.OwningFeature ?? "";

        switch (type)
        {
            case "angular":
                return DimensionIntent.Angle;

            case "diameter" or "radial":
                // A diameter whose value is a hole's diameter is that hole's callout, whatever
                // its text looks like.
                if (type == "diameter" && MatchesAny(d.Value, holeDiameters))
                {
                    return DimensionIntent.HoleCallout;
                }

                // A diameter or radius that is not a hole is the size of a feature.
                return !LooksLikeHole(text, feature) ? DimensionIntent.FeatureSize : DimensionIntent.HoleCallout;

            case "chamfer" or "arc_length":
                return DimensionIntent.FeatureSize;

            case "ordinate" or "linear":
                // With model extents known, only a value matching an extent is the envelope.
                if (modelExtents is { Count: > 0 })
                {
                    // Once extents are known, proportion and hole wording are ignored for linear
                    // and ordinate dimensions. Only a match to an extent makes a dimension the
                    // envelope; everything else is a location.
                    return !MatchesAny(d.Value, modelExtents)
                        ? DimensionIntent.Location
                        : DimensionIntent.Envelope;
                }

                if (LooksLikeHole(text, feature))
                {
                    return DimensionIntent.Location;
                }

                // Without extents, a linear dimension at least 75% of the longest linear counts as
                // the envelope. With a longest linear of 80, values from 60 upward qualify.
                if (d.Value is double value && maxLinearValue > 0 &&
                    value >= maxLinearValue * EnvelopeValueFraction)
                {
                    return DimensionIntent.Envelope;
                }

                return DimensionIntent.Location;

            default:
                return DimensionIntent.Unknown;
        }
    }

    /// <summary>
    /// True when a dimension's value coincides with any piece of geometric evidence.
    /// False for a null value or an empty evidence set: absence of proof is not proof.
    /// </summary>
    private static bool MatchesAny(double? value, IReadOnlyList<double>? evidence)
    {
        // A zero, negative or missing value never matches, so it cannot be promoted to hole
        // callout or envelope.
        if (value is not > 0 || evidence == null)
        {
            return false;
        }

        // The tolerance is relative to the evidence. An evidence value of 10 matches anything from
        // 9.9 to 10.1, and non-positive evidence is skipped.
        return evidence.Any(e => e > 0 && Math.Abs(value.Value - e) <= e * GeometryMatchTolerance);
    }

    /// <summary>Textual markers that a diameter or feature-owned linear is a hole callout.</summary>
    private static bool LooksLikeHole(string text, string feature)
    {
        // THRU is matched anywhere in the text, including inside longer words.
        if (text.IndexOf("THRU", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        // This needs digits directly followed by X as a whole word. "6X" matches, but "6 X" does
        // not, unlike QuantityPrefix.
        if (Regex.IsMatch(text, @"\b\d+X\b", RegexOptions.IgnoreCase))
        {
            return true;
        }

        // Feature markers are substrings, ignoring case, so "Hole Wizard 3" and "CBORE1" both
        // count as holes.
        foreach (var marker in new[] { "hole", "cbore", "csk", "tap", "drill", "thread" })
        {
            if (feature.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Render an intent for the vocabulary ledger.</summary>
    public static string IntentToken(DimensionIntent intent) => intent switch
    {
        DimensionIntent.Envelope => "envelope",
        DimensionIntent.HoleCallout => "hole_callout",
        DimensionIntent.Angle => "angle",
        DimensionIntent.FeatureSize => "feature_size",
        DimensionIntent.Location => "location",
        _ => "unknown",
    };

    /// <summary>Human-readable handle for a dimension in ledger lines and logs.</summary>
    private static string Describe(Candidate d) =>
        d.FullName ?? d.DimensionId ?? $"dimension #{d.Index}";

    /// <summary>Pure-logic dimension record used by the reducer and its tests.</summary>
    public sealed class Candidate
    {
        /// <summary>
        /// Index is the import order. Every pass keeps the lowest Index, and budget pruning removes
        /// the highest first.
        /// </summary>
        public int Index { get; init; }
        public string? DimensionId { get; init; }
        public string? FullName { get; init; }

        /// <summary>
        /// The model feature whose geometry this dimension was created from, e.g.
        /// "HOLE WIZARD 3", "PAD 2", "CUTOUT 5". Empty when none was recorded.
        /// </summary>
        public string? OwningFeature { get; init; }

        public string Type { get; init; }
        public double? Value { get; init; }
        /// <summary>
        /// This is the value used for the millimetre size buckets. Value, in the model's base unit,
        /// is used for diameter buckets, envelope and geometry checks.
        /// </summary>
        public double? SystemValueMm { get; init; }
        public string Text { get; init; }

        /// <summary>
        /// True for a hole wizard's diameter or depth callout.
        /// </summary>
        public bool IsHoleCallout { get; init; }

        /// <summary>The model attachment this dimension is tied to, or null.</summary>
        public string? AttachmentKey { get; init; }

        /// <summary>
        /// True when <see cref="AttachmentKey"/> names a sketch line rather than a feature
        /// face or construction element.
        /// </summary>
        public bool LocatesASketchLine { get; init; }

        /// <summary>
        /// A hole callout without a HoleFeature gets no hole identity and falls through to
        /// attachment or name identity.
        /// </summary>
        public string? HoleFeature { get; init; }

        /// <summary>
        /// Whether this view shows the angle this dimension measures, as judged by the caller
        /// from the view's geometry. False removes an angular dimension; null leaves it.
        /// </summary>
        public bool? ShowsItsAngle { get; init; }
    }

    /// <summary>One dimension removed, and why.</summary>
    public sealed class Deletion
    {
        /// <summary>
        /// The defaults keep a Deletion readable when built without either property.
        /// </summary>
        public Candidate Candidate { get; init; } = new();
        public string Reason { get; init; } = "";
    }

    /// <summary>What the reducer decided.</summary>
    public sealed class ReductionPlan
    {
        public List<Deletion> Deletions { get; } = new();
        public List<Candidate> Kept { get; } = new();
        public List<string> Warnings { get; } = new();
    }
}
