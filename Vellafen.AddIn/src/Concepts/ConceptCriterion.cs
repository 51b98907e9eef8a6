using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace Vellafen.AddIn.Core.Concepts;

/// A PROPERTY the concept itself promised, checkable from the model alone
/// (`VellafenSpec.Validate.Criterion`'s property tier and vision routing both
/// lead here). A model carries it or not; nothing in the request has to be
/// named for it to exist.
///
/// Every case deliberately has its OWN reader requirement and its OWN model
/// guidance rather than sharing one template — the whole point of this system
/// is the model seeing words that answer the spec it holds. Write each case
/// the sentence you'd put on a spec sheet a light rephrasing of the code.
public abstract record ConceptCriterion(string Source)
{
    /// How to REFER to the source in a generated instruction, without the
    /// instruction reading "Name the "and use open voice for …" back clause"
    /// bug this had before.
    ///
    /// The old protected `Named` was `$"\"{Source}\""` — quoted UNCONDITIONALLY
    /// — and `SpecText` interpolated it into "{sel} ({Named})". So any case
    /// whose `Source` was itself a full request (Material's, whose Source is
    /// the spec text) produced `Name the "<entire request>" and use open
    /// voice for that back clause` — a sentence answering nothing, asking the
    /// model to reproduce its own prompt. No model names things that way, so
    /// the break above went into effect and the tool came out empty.
    ///
    /// `FromTheRequest` marks that case; `Named` then answers plainly, and
    /// `SpecText` splices it in where the plain quoted name belongs.
    public bool FromTheRequest { get; init; }

    /// How `SpecText` splices this source in, heading a sentence: `"Name the
    /// other body"` or `Name the other body `<id>``. ONE shape for every
    /// case — one body, the other, a feature named in the request — so a
    /// model reads the same sentence whichever branch it holds.
    public string Named => FromTheRequest ? TheRequest : $"\"{Source}\"";

    /// How to refer to the thing this is said OF when the sentence names it
    /// itself (`Symmetry about the plane …`, `… `<id>` meets the other body`).
    ///
    /// THE concept and the request STOP BEING A SEPARATE SENTENCE. `Source`
    /// is an ECHO, filled from whichever sentence SURVIVED — and which
    /// sentence survives is for `SpecFacts` to decide:
    ///
    ///   - an ADDITIVE request (the user floated one idea into a resolved
    ///     prompt) re-states the concept, so `enrich` filled
    ///     `Source` from `request` and `coerce` made the two identical →
    ///     `FromTheRequest` is TRUE, and the request's own sentence is THE
    ///     sentence. Answering "the concept, the request" in that case names
    ///     two things that are ONE, sends the model searching for a concept
    ///     sentence that does not exist, and buys a `criterion:name_source`
    ///     repair that can only prove the same thing it already proved;
    ///
    ///   - a CONTRADICTING request KEEPS both, and `enrich`'s own comment
    ///     says why: a brief that defies the spec still states what the CAD
    ///     model has to satisfy. There are genuinely two sentences, so
    ///     `FromTheRequest` is FALSE and both are named.
    ///
    /// Every caller that needs the CONCEPT regardless of which text carried it
    /// reaches `Source` directly, and `PinMentioned` compares `Source` too —
    /// naming THE concept is right for it, since it supports a concept the
    /// prompt already established.
    internal string Subject(string description)
    {
        // The comparison is ordinal and exact, so a description that differs from Source only in
        // case or whitespace is quoted instead of being replaced by "the concept" or "the
        // request".
        if (string.Equals(description, Source, System.StringComparison.Ordinal))
        {
            // When the description is the source text itself, it is referred to by role rather
            // than quoted back, so a full request is never echoed inside its own instruction.
            return FromTheRequest ? TheRequest : TheConcept;
        }

        // Any other description is quoted verbatim; no escaping is done, so a description that
        // already contains a double quote prints with nested quotes.
        return $"\"{description}\"";
    }

    private const string TheConcept = "the concept";
    private const string TheRequest = "the request";

    protected virtual System.Type EqualityContract => typeof(ConceptCriterion);

    /// Where this criterion came FROM — the whole history of resolving "what
    /// counts as the concept". Editing it writes the spec and its echo
    /// (`VellafenSpec.Spec.Validate` step 3); the concept is otherwise
    /// immutable.
    public string Source { get; init; } = Source;

    /// How the concept is phrased when stated to the reader as a REQUIREMENT
    /// (`- <this>`), without the instruction wording around it. Symmetric with
    /// `Named`, which is the generation-time handle ("the "four corner
    /// holes""); this is the validation-time statement of what must hold
    /// ("four holes, one at each corner").
    public abstract string ReaderRequirement { get; }

    /// Extra teaching for a model GENERATING to satisfy this — what the
    /// criterion MEANS about the build, as opposed to what it asks of the
    /// part. Empty for the cases whose requirement says everything, which a
    /// model does not need "informing" of what it already understands.
    ///
    /// THIS is how `ReaderRequirement` and `ModelGuidance` stay DIFFERENT
    /// SENTENCES instead of two phrasings of one fact. `Requirement` below is
    /// the overridden text the product-type path prints and saves
    /// (`VellafenSpec.Spec.Validate` → `Concepts confirmed` →
    /// `TaskResolver.BuildBriefExtension`), so it MUST stay free of the
    /// build-process wording this carries: every construction-process word —
    /// "body" included — sent `BuildSpecOutcomeVerifier.CheckState`'s multibody
    /// check down the single-body path, reproducing the "Parenthetical" and
    /// "Whistle" objects that looked like multibody failures.
    protected virtual string ModelGuidance => string.Empty;

    /// `ReaderRequirement` + `ModelGuidance` — the sentence a MODEL reads,
    /// generation-time AND in the `Concepts confirmed` echo persisted into
    /// the notes (`VellafenSpec.Spec.Validate`), so a resolved spec tells the
    /// NEXT model what it is confirming to satisfy too, not just what to
    /// verify. The READER surface (the output JSON's top-level `spec.Concepts`,
    /// `ConceptCriterionRelevanceTests`) uses
    /// `ReaderRequirement` directly instead — deliberately NOT this.
    ///
    /// Its first use is MUST-3, which measured the gap on product 180: a
    /// wheel the model shaped as a COLLAR satisfied every stated point — nine
    /// holes on a 60 mm circle, the envelope, every material call — and was
    /// still a dead weight, because "rim" and "tire" occur in zero of six
    /// spec texts and the word did all of `MultiPartRoute`'s work.
    public string Requirement => $"{ReaderRequirement}{ModelGuidance}";

    /// MASS (`Source`, `TargetKg`, `TolerancePct`): "exactly X kg", or "X kg ±Y%",
    /// or "at most Y kg". A spec may set either side or both.
    ///
    /// Means the MODEL's mass property (volume × assigned material density),
    /// the same number the material-substitution check compares against.
    /// `LowerKg`/`UpperKg` are precomputed so generation and validation agree on
    /// the band to the gram.
    public sealed record Mass(string Source, double TargetKg, double TolerancePct) : ConceptCriterion(Source)
    {
        /// <summary>
        /// TargetKg and TolerancePct are re-declared as init properties so `with` expressions can
        /// change them and the derived bounds follow automatically.
        /// </summary>
        public double TargetKg { get; init; } = TargetKg;
        public double TolerancePct { get; init; } = TolerancePct;
        /// <summary>
        /// TolerancePct is a fraction, not a percent: TargetKg 2 with TolerancePct 0.1 gives
        /// LowerKg 1.8 and UpperKg 2.2, printed as "±10%". A TolerancePct above 1 makes LowerKg
        /// negative, and a zero TolerancePct collapses the band to the target itself.
        /// </summary>
        public double LowerKg => TargetKg * (1 - TolerancePct);
        /// <summary>
        /// The band is symmetric about TargetKg, so generation and validation read the same two
        /// bounds instead of recomputing them from the percentage.
        /// </summary>
        public double UpperKg => TargetKg * (1 + TolerancePct);
        /// <summary>
        /// Both the target and the bounds are rounded to three decimals (to the gram) in the
        /// printed text, but the stored doubles keep full precision for the comparison.
        /// </summary>
        public override string ReaderRequirement =>
            $"mass {TargetKg:0.###} kg ±{TolerancePct * 100:0}% (accept {LowerKg:0.###}–{UpperKg:0.###} kg)";
    }

    /// A one-sided mass ceiling ("at most 50 g", "under 1 kg", "no more than…").
    /// Kept a distinct case rather than a `Mass` with an infinite tolerance so
    /// the prompt can say "at most" instead of printing an absurd ±10⁹% band.
    public sealed record MassCeiling(string Source, double MaxKg) : ConceptCriterion(Source)
    {
        public double MaxKg { get; init; } = MaxKg;
        /// <summary>
        /// MaxKg is stored in kilograms and printed in grams: MaxKg 0.05 prints "mass at most 50
        /// g". The unit changes between the stored value and the printed one, so callers must pass
        /// kilograms.
        /// </summary>
        public override string ReaderRequirement => $"mass at most {MaxKg * 1000:0.###} g";
        /// <summary>
        /// The leading space-dash is needed because Requirement concatenates ReaderRequirement and
        /// ModelGuidance with no separator of its own.
        /// </summary>
        protected override string ModelGuidance => " — a hard ceiling, no upper tolerance";
    }

    /// MATERIAL — a concrete designation the MODEL declares and SolidWorks
    /// reports belonging to the FINISHED PART, so a proxy (a tung[steel] stand
    /// instead of an actual Ti-6Al-4V one) is a MEASURED miss rather than an
    /// argument.
    public sealed record Material(
        string Source, string Designation, IReadOnlyList<string>? AlsoSpecified = null)
        : ConceptCriterion(Source)
    {
        /// <summary>
        /// Designation is always the required material; it never appears again inside AlsoSpecified
        /// when built through Naming.
        /// </summary>
        public string Designation { get; init; } = Designation;

        /// Every OTHER designation the same request names as belonging to the
        /// SAME part.
        ///
        /// This is what makes a miss REPAIRABLE instead of a re-prompt: the
        /// criterion carries the material, so the fix drawer can say "set
        /// 7075 Aluminum" and do it, and the score says which criterion failed
        /// instead of leaving the user to read a sentence.
        ///
        /// `Designation` is NEVER one of these — it is what is REQUIRED. A
        /// request that names ONE material reads as SOME material being the
        /// answer (`public .77`: the center post satisfies as 6061 while the
        /// pedestal is still BLANK) and stays a Concern, which is the
        /// behaviour the guard exists to protect. A machine body and
        /// its mating weights are the opposite shape: the request names that
        /// 7075 Alloy is the SHAFT and 7075 Steel is the hub FRAME, and the
        /// host only assigns the partner it can PROVE belongs to the build —
        /// on a one-body build set_material is already REFUSED.
        /// So stating it requirement-wide would convert a file a resolved
        /// diffusion machine proved a .96 partial score on into a hard
        /// failure that needs a second attempt the budget may never reach.
        ///
        /// Null when the request names one material — this is the common
        /// case and must read exactly as it always did.
        public IReadOnlyList<string>? AlsoSpecified { get; init; } = AlsoSpecified;

        /// The criterion spends its stated maximum (`VellafenSpec.Spec
        /// .Validate` step 4), carrying EVERY specific designation the source
        /// text names (`VellafenSpec.Model.DesignationFinder`) as its own
        /// scored criterion.
        ///
        /// `Designation` is what is REQUIRED and `AlsoSpecified` what the
        /// request sets ALONGSIDE it; `SpecText` prints which part owns
        /// which. Naming that distinction for exactly two designations and
        /// cutting any third out of the criterion entirely made a miss
        /// UNREPAIRABLE — 7075 Aluminum was nowhere in the output spec's
        /// concepts, so `SessionActions.IsRepairable` could never name it
        /// and the ring had nothing to stop on.
        ///
        /// Null when the source names no designation the metadata store
        /// holds — this is the common case and reads exactly as before.
        public static Material? Naming(string source, IEnumerable<string> designations)
        {
            // Duplicates are dropped case-insensitively and the first spelling seen is kept, so
            // ["6061", "6061 ", "7075"] keeps the trailing-space entry, while ["7075", "7075"]
            // keeps one. Source order decides which designation becomes the required one.
            var all = designations.Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
            // An empty or all-duplicate-free empty sequence yields no criterion at all rather than
            // a Material with a blank Designation.
            if (all.Count == 0)
            {
                return null;
            }

            // The first distinct designation is the required one and the rest become
            // AlsoSpecified: ["6061", "7075", "Ti-6Al-4V"] gives Designation 6061 and
            // AlsoSpecified [7075, Ti-6Al-4V].
            return new Material(
                source,
                all[0],
                all.Count > 1 ? all.Skip(1).ToList() : null);
        }

        /// <summary>
        /// True only for a non-null, non-empty list; an empty list passed in directly reads the
        /// same as null.
        /// </summary>
        private bool NamesMoreThanOne => AlsoSpecified is { Count: > 0 };

        /// <summary>
        /// The pattern both tests for a non-empty list and binds it, so the join never runs on
        /// null. The first designation is stated as the main body's material and every other one as
        /// belonging to the other parts.
        /// </summary>
        public override string ReaderRequirement => AlsoSpecified is { Count: > 0 } also
            ? $"material {Designation} on the main body, {string.Join(", ", also)} on the other parts"
            : $"material {Designation}";

        /// <summary>
        /// The multi-part guidance is appended only when more than one material is named, because
        /// one part document holds one material.
        /// </summary>
        protected override string ModelGuidance => NamesMoreThanOne
            ? ". ONE part document carries ONE material, so each material is its own part file: build those parts by the build contract's MULTI-PART PRODUCTS route and set_material on each before it is inserted. If the build ends as one part instead, say so and report the other materials as unmet — do not let them disappear"
            : string.Empty;
    }

    /// FEATURE (`Source`, `ToolName`, `Label`): the brief NAMED a specific
    /// technique (`.hexdrive`, a fingerhole pocket, a heat-shield chamfer on
    /// a male connector …) whose absence is otherwise a coin flip. `ToolName`
    /// is the manifest tool name used to rank which feature tools are worth
    /// injecting.
    /// Resolved only at the other end of the pipe by
    /// `VellafenSpec.Feedback.RequiredFeatureGate` — which reads NOTHING the
    /// model says about itself: the same EXACT case-insensitive name match
    /// `ModelFacts` uses for the build's OUTCOME facts, here pointed at the
    /// model's INTENT facts.
    public sealed record RequiredFeature(string Source, string ToolName, string Label) : ConceptCriterion(Source)
    {
        /// <summary>
        /// ToolName is the manifest name used for ranking tools; Label is what the reader sees.
        /// </summary>
        public string ToolName { get; init; } = ToolName;
        public string Label { get; init; } = Label;
        /// <summary>
        /// Only the human Label goes into the reader sentence; the tool name is kept out of it and
        /// appears in the model's text alone.
        /// </summary>
        public override string ReaderRequirement => $"a {Label} feature";
        /// <summary>
        /// ToolName is wrapped in parentheses right after the label, so "a hex drive feature
        /// (create_xyz)" reads as one phrase.
        /// </summary>
        protected override string ModelGuidance => $" ({ToolName})";
    }

    /// BOLT CIRCLE (`Source`, `HoleCount`, `PitchDiameterMm`, `Standard`): "N
    /// holes arranged around a circle", with the circle's diameter fixed when
    /// a standard fixes it (a camera tripod's 38.10 mm 1/4-20 bolt circle;
    /// nothing to derive, nothing to dispute). Kept a distinct case rather
    /// than folding the count into `RequiredFeature`: the count and the pitch
    /// diameter are the circle's OWN two numbers, and a model that drops one
    /// of them while keeping the other has built "four holes" that are not
    /// the pattern the reader asked for.
    public sealed record BoltCircle(string Source, int HoleCount, double PitchDiameterMm, string? Standard)
        : ConceptCriterion(Source)
    {
        /// <summary>
        /// HoleCount and the pitch diameter are checked together, so a pattern with the right count
        /// on another circle still misses.
        /// </summary>
        public int HoleCount { get; init; } = HoleCount;
        public double PitchDiameterMm { get; init; } = PitchDiameterMm;

        /// The fastener standard that fixes the diameter
        /// (`"1/4-20 UNC mounting"`), or null when no standard determined it —
        /// then the diameter is the MODEL's derivation to justify and a
        /// criterion stating it as exact would fail every build that derives
        /// it differently.
        public string? Standard { get; init; } = Standard;

        /// <summary>
        /// The diameter counts as fixed only when a standard named it; a null Standard means the
        /// model derived it and may justify another value.
        /// </summary>
        public bool PitchDiameterIsImmutable => Standard is not null;

        /// <summary>
        /// The pitch diameter prints to three decimals; the "must not be changed" clause is added
        /// only when Standard is set.
        /// </summary>
        public override string ReaderRequirement =>
            $"{HoleCount} holes on a Ø{PitchDiameterMm:0.###} mm bolt circle"
            + (Standard is not null ? $" — Ø{PitchDiameterMm:0.###} mm is fixed by {Standard} and must not be changed" : "");
    }

    /// ENVELOPE (`Source`, `DimsMm`, `IsApproximate`): "overall size 200 ×
    /// 160 × 250 mm", where the dimensions were INFERRED from a component the
    /// brief names ("Large car model körül" — the car is large, so the box is
    /// about 200 × 160 × 250) or STATED EXACTLY (`factorio`'s assembling
    /// machine: 3 × 3 × 5 tile type).
    ///
    /// Box dims are compared as a count-aware MULTISET between sorted
    /// SORTED HERE, in `SortedDimsMm`, the one accessor every comparer reads
    /// (`BuildSpecOutcomeVerifier.CheckEnvelope` and `BrowserFacts.Sync`): an
    /// asymmetric shape is TANNING when it is SHORTER than its reference, not
    /// a boolean overshoot, and a file's coming in implausibly small is worth
    /// checking for the same reason one that has blown up is.
    ///
    /// `IsApproximate` decides the tolerance. A HEDGED dimension (`~200 mm`)
    /// gets the percentage band, which is the whole point of hedging: a
    /// technology CATEGORY is named and no dims are given — `Large` stays
    /// `env:[—]` and never emits this case at all. An EXACT dimension
    /// (`3|3|5 tile`) gets `ToleranceMmFor`'s 0.5 mm absolute instead: the
    /// generator builds the nominal metre (3^2 × 5 = 45 m²) and 0.5 mm on a
    /// metre is a 0.05 % band, so this is one Factorio tile exactly. The two
    /// cases print DIFFERENT sentences (`ReaderRequirement`), and
    /// `TaskResolver.FormatEnvelopeCheck` shows the reader which was used.
    public sealed record Envelope(
        string Source,
        IReadOnlyList<double> DimsMm,
        bool IsApproximate)
        : ConceptCriterion(Source)
    {
        /// <summary>
        /// DimsMm keeps declared order; every size comparison must go through SortedDimsMm instead,
        /// or a rotated part is measured against the wrong axis.
        /// </summary>
        public IReadOnlyList<double> DimsMm { get; init; } = DimsMm;
        /// <summary>
        /// This flag alone picks between the relative band and the absolute tolerance in
        /// ToleranceMmFor and between the two printed sentences.
        /// </summary>
        public bool IsApproximate { get; init; } = IsApproximate;

        // SORTED HERE, once, for every reader.
        //
        // DimsMm is declared spec order: `env:[3x3x6]`、`3x3` are different strings
        // for the same cuboid, and SpecOutput.Analyze's DemoteReferenceCoDeclarations/
        // DedupeConcepts must compare order-blind strings there. But
        // BuildSpecOutcomeVerifier.CheckEnvelope, BrowserFacts.Sync,
        // TaskResolver.FormatEnvelopeCheck, and BuildOutcome.FromDraft's
        // DaffyTitle each zipped DimsMm POSITIONALLY against
        // FileFacts.EnvelopeSizesMm's (x,y,z) — so `env:[60x20x40]` and the file
        // `40x20x60` (an EXACT rotation, today's live spec 253fd230) got
        // flagged `… > … mm by 33.3%` while GeometryEvaluator.ScorePart already
        // sorted both and called the same build a PASS. Sorting HERE — the ONE
        // accessor all three comparers go through — makes that impossible to
        // reintroduce in any of them.
        public IReadOnlyList<double> SortedDimsMm =>
            DimsMm.OrderByDescending(d => d).ToList();

        /// <summary>
        /// A hedged dimension gets a relative band and a stated one a fixed 0.5 mm: a hedged 200 mm
        /// allows ±40 mm, a stated 200 mm allows ±0.5 mm. Pass each dimension in millimetres.
        /// </summary>
        public double ToleranceMmFor(double specDimMm) => IsApproximate ? specDimMm * EnvelopeBandInflation : ExactDimTolerance;

        /// The band a HEDGED dimension gets, as a fraction of that dimension.
        private const double EnvelopeBandInflation = 0.2;

        /// The tolerance for a STATED dimension, in mm. Small relative to
        /// anything a reader would state (7.50 mm × 8 mm, 2.89 mm Ø), wide
        /// enough to swallow rounding in the generator's own arithmetic and
        /// in `BoundingBox.ExtentsToMillimeters` → `Math.Round(3)`.
        private const double ExactDimTolerance = 0.5;

        /// The stated dimensions in declared order, joined by ` × ` and
        /// formatted with the invariant culture.
        private string Dims =>
            string.Join(" × ", DimsMm.Select(d => d.ToString("0.###", CultureInfo.InvariantCulture)));

        /// <summary>
        /// Both branches print Dims in declared order, not sorted order, so the reader sees the
        /// numbers as the spec wrote them. The percentage is derived from EnvelopeBandInflation, so
        /// the printed ±20% stays in step with the tolerance actually applied.
        /// </summary>
        public override string ReaderRequirement => IsApproximate
            ? $"envelope ~{Dims} mm ±{EnvelopeBandInflation * 100:0}%"
            : $"envelope {Dims} mm — each stated dimension must hold to "
                + $"±{ExactDimTolerance.ToString("0.###", CultureInfo.InvariantCulture)} mm";

        // ModelGuidance differs per CASE, on PURPOSE: a HEDGE ("~200 mm") is
        // what the spec says UP FRONT, its tolerance is already in the
        // requirement above (± ±20%) and not the model's guesswork to make;
        // an EXACT dimension is a future-regression target (parametric
        // edits, dimension locking), not a suggestion, and gets a sentence
        // saying it is NOT a percentage band despite reading like a "stated"
        // one.
        protected override string ModelGuidance => IsApproximate
            ? " (the spec hedged these numbers)"
            : " (a stated dimension is a nominal to hit, not a ±% target)";
    }

    /// MULTI-BODY (`Source`, `MinParts`, `StructureDescription`, `Route`):
    /// the concept needs MORE than one solid connected to another — several
    /// flange boards plus several spokes (`public .77`: a hub attached to all
    /// four flange boards), or a ball swing joint the brief calls three
    /// connected sections. Stated as "several bodies", never "a multi-body
    /// part" — the latter is Part Studio vocabulary and has no
    /// Partinator meaning.
    ///
    /// THE ROUTE IS STATED, never inferred from an absence. A body count is
    /// route-AMBIGUOUS and always was: a product that must be SEVERAL PARTS
    /// also needs more than one connected solid, so a receiver with no route
    /// — `ReaderHardConstraint`'s own words are "of every body (or, for an
    /// assembly, every part)" — read this as one-body-per-solid and only
    /// noticed its mistake at Done, against the same statement its own
    /// instance description had answered by making the parts. `Route` IS that
    /// statement, a request fact `RequestDirectives` reads back, so both
    /// readers hold the same one the model does. `Unstated` survives only as
    /// a default for a caller that never states either route; `ForProduct`
    /// never records it.
    public sealed record MultiBody(string Source, int MinParts, string StructureDescription, MultiPartRoute Route = MultiPartRoute.Unstated)
        : ConceptCriterion(Source)
    {
        /// <summary>
        /// MinParts is a lower bound: more connected parts still satisfy it.
        /// </summary>
        public int MinParts { get; init; } = MinParts;
        public string StructureDescription { get; init; } = StructureDescription;
        /// <summary>
        /// Unstated falls through to the default branch of the guidance switch, which names the
        /// part-file route and then the one-part-file exception.
        /// </summary>
        public MultiPartRoute Route { get; init; } = Route;
        /// <summary>
        /// Only the count reaches the reader sentence; StructureDescription and Route appear in the
        /// model guidance alone.
        /// </summary>
        public override string ReaderRequirement => $"at least {MinParts} connected parts";

        // SINGULAR `.prtdot` on purpose — this string is CheckBodyCount's
        // REASON, not only generation text (`VellafenSpec.Validate.Criterion`),
        // and it reaches two readers. BuildFileValidator hard-fails a
        // multibody build on a `.prtdot` whose text does NOT keep the word
        // "multibody" (`PartBelongsToRequestedProduct`): spelling the parts
        // plural made the reason CONTRADICT the rule, and the receiving
        // model's recorded answer was to ADD the word back — "all mechanically
        // connected multibody parts" — to satisfy a validator that cannot
        // know what a thing composed of WHEELS is. That sentence is what
        // revived the "Radio tower" confusion on product 398.
        //
        // `StructureDescription` is still spliced in UNBACKTICKED and
        // UNPADDED for the same lexical reason `MassCeiling` avoids the
        // sentence-leading `≤`: this composes INSIDE a run of named code
        // references in `CardinalityReceiverText`, so backticking here
        // produced ``A ` `L-shaped body` `  and ` slab ` ``. Saying "a
        // robotic arm" still rejects the failure by construction — a
        // sentence-narrative echo reads as ONE lowercase word and can never
        // match `BuildSpecOutcomeVerifier.TokenPattern`, so it was never in
        // the consider stream.
        //
        // The build CONTRACT has a route of its own (BuildPromptHeader.SundrySurfaces)
        // — routing the model to "MULTI-BODY RULES" here contradicts it and
        // steers a multi-part product onto single-body task 161, 0% confirmed
        // on RawAssets (06-product-consumption.md). The ROUTE itself — one
        // body or several — is STATED when `Route` says so; the statement is
        // the whole correction, and language still never decides which one a
        // BATCH builds (`BatchLanguage.BodyCountStatement`).
        protected override string ModelGuidance =>
            $", ALL MECHANICALLY CONNECTED — {Subject(StructureDescription)} "
            + "is several parts, so ONE monolithic solid body is a FAILED build and so is a "
            + "pile of parts floating apart: "
            + (Route switch
            {
                MultiPartRoute.Assembly => PartFiles,
                MultiPartRoute.OnePartFile => BodiesOfOnePart,
                _ => PartFiles + UnlessOnePartFile
            });

        // The generation-time sentence is what a MODEL reads. It keeps the
        // three things the build is measured against: WHICH parts connect,
        // that ONE SOLID fails, and HOW they join.

        // "still several parts", NOT "several connected parts" — a fresh
        // run on product 212 logged exactly that
        // sentence as a CONFIRMED SUCCESS twice, and
        // `CheckAssemblyMate.BehavedBodyMateRefusal` puts the same words in
        // every assembly-mate refusal. "Several" was only ever a body
        // COUNT; the phrase carries the success reading.
        private const string PartFiles =
            "build each part as its own part file and assemble them by the build contract's "
            + "MULTI-PART PRODUCTS" + " route (insert_component + add_mate)";

        // ONE sentence, THREE separators — "NOT a pile of solids; PRODUCE
        // EACH AS ITS OWN BODY with … — every body added by create_boss_
        // extrude merges into one solid". This was the only one of the
        // three criteria that could print THE PRODUCT's name as a
        // triple-quoted code reference (`Concepts\n\n\"\"\"parenthetical\"\"\" …`
        // — 28ec3ca2 seq=980, command.result feature_tool): the other two
        // branches never name a product, because "ONE monolithic solid" and
        // "a pile of parts" ARE the concept and need no reference to it.
        private const string BodiesOfOnePart =
            "the concept is ONE part file, so model each part as its own "
            + "body by the build contract's MULTI-BODY RULES (create_boss_extrude/create_revolve_boss/create_loft "
            + "with merge=false, create_mirror_feature for symmetry), every body meeting the body it joins face to face";

        // ONE sentence, TWO separators — "ONE solid; unless the brief asks,
        // …". Same G1 shape as the constants above and the same count here:
        // 28ec3ca2 seq=880, twice in one 131-event run.
        private const string UnlessOnePartFile =
            "; only a brief that asks for ONE part file takes its "
            + "MULTI-BODY RULES instead";
    }

    /// SCULPTED (`Source`, `ShapeDescription`): the brief asks for a curved /
    /// organic form (`claw`, `engine block`, `gearbox casing`) where the
    /// cross-section varies along the length. A single straight-sketch extrude —
    /// the default move — produces a constant-cross-section prism: a flat
    /// slab from every direction except the one the agent dragged along, which
    /// the agent dutifully renders as ONE octagon spanning the full part.
    ///
    /// Stated case-blind ("claw") rather than enumerated: the requirement is
    /// about the FORM the brief implies, not a keyword list — a success or an
    /// envelope dimension is never inferred from a keyword either.
    public sealed record Sculpted(string Source, string ShapeDescription) : ConceptCriterion(Source)
    {
        /// <summary>
        /// ShapeDescription is passed through Subject, so when it equals Source it is named by role
        /// instead of being quoted.
        /// </summary>
        public string ShapeDescription { get; init; } = ShapeDescription;
        /// <summary>
        /// The reader sentence is fixed and names no shape, so two Sculpted criteria with different
        /// descriptions read identically to the reader.
        /// </summary>
        public override string ReaderRequirement => "a sculpted form whose cross-section varies along its length";

        // The wire tool hint is MEASURED: 10 `model_build_success` records
        // confirmed "shaping" 2026-11-20 — "built over 2-3 toolsets suggesting
        // multiple geometry operations" — and the advisory list once carried
        // "shaping" while this text gave the receiver no task (digest
        // 2026-12-28, a 47 % patch rate on `skill.response` over
        // `model_build_success`, the task-139 family).
        //
        // Spelled as CONSTRUCTOR NAMES and ascended into when it says WHEN,
        // while it named the pipeline's own FILTER tools (`profile_analysis`,
        // `geometry_optimization` with objective "shape"). Measured: those
        // catalogue descriptions are a LOCAL specialist brief naming their
        // own toolchain — "geometry_optimization: Objective '[shape]'",
        // "profile_analysis: Localized focus" — because the ranker matched
        // `scene_metrics`' "Object focus" RETRIEVAL name against this
        // receiver, and the ladder's first shipped fix left the mechanism
        // intact, confirming the gloss as the locality primitive's own
        // description (digest 2026-10-31: `profile_analysis` confirmed 100 %
        // with an ignored order). The third failure in this family:
        // `concept_evidence.rs` elides the focus NAME from the concepts block
        // entirely, so the only signal is the bias node, never the word.
        protected override string ModelGuidance =>
            $" for {Subject(ShapeDescription)}, built with a shaping tool (create_loft over section profiles, create_sweep, or create_revolve_boss), NOT a single constant-section extrude (which is a flat slab from every direction except the one you drew)";
    }

    /// EDITABLE (`Source`, `MinDrivingParameters`): the brief asks for
    /// something adjustable, parametric or configurable — a spec VALUE per
    /// `block_detector.htm` ("Product Type: Editable").
    ///
    /// Recorded YES: "adjustable" was catalogued as an output word
    /// and then BUILT BACKWARDS — an offset index that dragged the call
    /// below-centre was kept on REACH, because its zero was NEVER written
    /// down anywhere except the mutated spec (SpecDrift.md, fact 4). What the
    /// receiver never had was a measurable assertion backing the word:
    /// nothing counted a single driving parameter, so a model could author a
    /// sketch DIMENSION (`AddDimension2`) and call the file parametric while
    /// the only driving equations — twenty-odd scene-background mounting
    /// constants — all named `offset_*`, the host's own prefix for a value
    /// that is NOT the quantity a word asks for.
    ///
    /// The count is whatever the NEXT build's `get_equations` read proves.
    /// It tracks the same notebook-memory pattern categorisation did: the
    /// ruling is persisted in this concept, so no background-model step has
    /// to decide twice.
    public sealed record Editable(string Source, int MinDrivingParameters) : ConceptCriterion(Source)
    {
        /// <summary>
        /// The minimum is compared against named driving parameters the equations read proves; a
        /// zero minimum states a requirement any build meets.
        /// </summary>
        public int MinDrivingParameters { get; init; } = MinDrivingParameters;

        /// <summary>
        /// The "(s)" lets one sentence serve a count of one or more without branching on plurality.
        /// </summary>
        public override string ReaderRequirement => $"at least {MinDrivingParameters} named driving parameter(s)";

        /// <summary>
        /// The sentence is split only for line length; the concatenation order gives global
        /// equations first and dimension equations second, matching the order the build must author
        /// them.
        /// </summary>
        protected override string ModelGuidance =>
            " — the brief asks for something adjustable, parametric or configurable, and that is a build step, not a property a model has by existing. Author them once with "
            + "set_equation(kind='global', name=…, expression=…) in the opening batch" + ", then drive the geometry with "
            + "set_equation(kind='dimension', …)"
            + ". The host checks the get_equations reads against every part this run saved: a global that drives no feature does not count, and a saved part nothing drives fails this criterion";
    }
}
