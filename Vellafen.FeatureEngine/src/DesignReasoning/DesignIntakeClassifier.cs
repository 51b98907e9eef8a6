using System.Text.RegularExpressions;

namespace Vellafen.FeatureEngine.DesignReasoning;

/// <summary>
/// Decides whether an operator message is a DESIGN / FUNCTIONAL brief— "design me a joint
/// that can grip and move a 5 kg payload" — as opposed to a request to build / edit a model
/// with concrete geometry— "extrude a 30×12 base, 4 mm".
///
/// This exists because the assistant would otherwise dive straight into CAD / payload
/// generation for prompts like the first one, fabricating a feature sketch from thin air. A
/// design brief must be routed to <see cref="DesignProposalComposer"/> instead, which grounds
/// the answer in the supplied numbers and asks for the rest.
/// </summary>
public static class DesignIntakeClassifier
{
    /// <summary>Strong singly-conclusive intent signals.</summary>
    private const double DesignVerbWeight = 0.55;
    private const double FunctionalWeight = 0.30;
    private const double PayloadWithContextWeight = 0.25;
    private const double DomainNounWeight = 0.10;
    /// <summary>Penalties.</summary>
    private const double CadOpPenalty = 0.35;
    private const double FeatureNounPenalty = 0.10;
    private const double GeometrySpecPenalty = 0.15;
    /// <summary>Confidence reported for an explicit CAD operation without a design verb.</summary>
    private const double ConcreteCadOpConfidence = 0.85;
    private const double MaxConfidence = 0.98;
    private const double BriefThreshold = 0.50;

    /// <summary>
    /// True when the text names a CAD operation, a dimension, a feature noun or an existing model
    /// target; null or blank text is never a build signal.
    /// </summary>
    public static bool HasBuildSignal(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        text = RoutingTextWindow.Clamp(text);
        return CadOp.IsMatch(text) || GeometrySpec.IsMatch(text)
            || FeatureNoun.IsMatch(text) || NamedTarget.IsMatch(text);
    }

    /// <summary>
    /// Never returns null; empty or whitespace text is Ambiguous with zero confidence, so callers
    /// can pass raw input.
    /// </summary>
    public static DesignIntent Classify(string? text)
    {
        text ??= "";
        text = RoutingTextWindow.Clamp(text);
        if (string.IsNullOrWhiteSpace(text))
            return new DesignIntent(DesignIntakeVerdict.Ambiguous, 0, "Empty request — nothing to build and nothing to design.");

        // A design verb aimed only at a placeholder such as "make me something" does not count, so
        // vague requests fall through to Ambiguous instead of Brief.
        bool designVerb = DesignVerb.IsMatch(text) && !PlaceholderTarget.IsMatch(text);
        bool functional = Functional.IsMatch(text);
        bool cadOp = CadOp.IsMatch(text);

        // Without a design verb, an explicit instruction to modify the model is a build/edit.
        if (cadOp && !designVerb)
            return new DesignIntent(DesignIntakeVerdict.Build, ConcreteCadOpConfidence,
                "Names a concrete CAD operation — treat as a build/edit, not a design brief.");

        // Worked example: "design a gripper that can hold 5 kg" scores 0.55 + 0.30 + 0.25 + 0.10 =
        // 1.20, clamped to 0.98. A functional phrase alone reaches only 0.30, below the 0.50
        // threshold.
        double score = 0;
        if (designVerb) score += DesignVerbWeight;
        if (functional) score += FunctionalWeight;

        var req = DesignRequirementExtractor.Extract(text);
        // A load only counts when there is functional wording or a domain noun around it, so a
        // bare number with a unit does not push the score up.
        if ((req.PayloadKg != null || req.ForceN != null) && (functional || (req.DomainNouns?.Any() == true)))
            score += PayloadWithContextWeight;
        if (req.DomainNouns?.Any() == true) score += DomainNounWeight;

        if (cadOp) score -= CadOpPenalty;
        if (FeatureNoun.IsMatch(text)) score -= FeatureNounPenalty;
        // Dimensions are penalised only without functional wording, because a brief may
        // legitimately quote sizes alongside its load.
        if (!functional && GeometrySpec.IsMatch(text)) score -= GeometrySpecPenalty;

        // Clamped so confidence never reads as certainty and never goes negative after penalties.
        score = Math.Clamp(score, 0, MaxConfidence);

        if (score >= BriefThreshold)
        {
            string why = designVerb ? "design verb" : "functional requirement";
            string domain = req.DomainNouns?.Any() == true ? ", domain: " + string.Join("/", req.DomainNouns) : "";
            return new DesignIntent(DesignIntakeVerdict.Brief, score, "Design/functional language detected (" + why + domain + ").");
        }
        // Below threshold, the result is Build only when something concrete is named; otherwise it
        // is Ambiguous rather than a guess.
        if (!HasBuildSignal(text))
            return new DesignIntent(DesignIntakeVerdict.Ambiguous, score,
                "Neither a design brief nor a buildable instruction: no CAD operation, no geometry, no feature and no model target. Ask ONE clarifying question instead of guessing.");
        return new DesignIntent(DesignIntakeVerdict.Build, score,
            "No strong design-brief signal, but the request names something concrete to build — normal handling.");
    }

    private static readonly RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Compiled;

    private static readonly Regex DesignVerb = new(
        @"\b(design|come up with|propose|conceptualize|architect|help me (?:design|build)|idea for|concept for|how would you (?:design|build|approach)|we need (?:a|an)|need (?:a|an|to design|to create)|suggest (?:a|an) (?:design|structure|approach)|(?:make|build|give) (?:me |us )?(?:a|an)|want (?:a|an)|create (?:a|an))\b",
        Opt);

    private static readonly Regex Functional = new(
        @"\b(that (?:can|will|should|must)|capable of|able to|(?:to|of) (?:grip|hold|lift|carry|clamp|support|move|rotate|position)|(?:grip(?:ping|s)|hold(?:ing|s)|lift(?:ing|s)|carr(?:ying|ies)|clamp(?:ing|s)|support(?:ing|s)|rotat(?:ing|es)|position(?:ing|s)) \d+|payload|requirement|spec(?:ification)?s?)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex CadOp = new(
        @"\b(extrude|revolve|loft|sweep|fillet|chamfer|shell|draft|cut[- ]?extrude|boss|sketch|pattern|mirror|hole wizard|set dimension|edit the|change the|delete|suppress|rename|this (?:feature|sketch|face|edge)|the (?:extrude|cut|fillet|boss))\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex FeatureNoun = new(
        @"\b(holes?|slots?|pockets?|grooves?|counterbores?)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // "make me a thing" / "design something" / "make me whatever" — a synonym for 'thing' is
    // still a placeholder, not a concrete, nameable model target.
    private static readonly Regex PlaceholderTarget = new(
        @"\b(?:make|build|create|design|give|want|need)\s+(?:me\s+|us\s+)?(?:a|an|some)?\s*(?:thing|things|something|anything|everything|stuff|whatever)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// No word boundary at the start, so "30x12" and "Ø8" match inside longer tokens; this pattern
    /// also feeds HasBuildSignal.
    /// </summary>
    private static readonly Regex GeometrySpec = new(
        @"(\d+(?:\.\d+)?\s*(?:x|×)\s*\d+(?:\.\d+)?|\d+(?:\.\d+)?\s*mm\b|[Øø⌀]\s*\d)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // A concrete, named target that already exists in the model.
    private static readonly Regex NamedTarget = new(
        @"\b(?:the|this|that|these|those|selected|highlighted)\s+(?:\w+\s+){0,2}?(?:faces?|edges?|vert(?:ex|ices)|planes?|bod(?:y|ies)|surfaces?|sketch(?:es)?|features?|parts?|components?)\b|\b(?:boss-?extrude|cut-?extrude|extrude|sketch|fillet|chamfer|revolve|shell|rib|hole|pattern|mirror|plane|axis)\s*\d+\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
