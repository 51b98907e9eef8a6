using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Contracts;

/// <summary>
/// Builds the normalized VerificationEvidence record from the geometry block an
/// executor emits with its result.
///
/// Deliberately conservative about what it reads as proof:
///
///  - MatchesExpected is Consistent && countsMeasured && hadChange, NOT consistency
///    alone — a count from an operation that declined to measure is "not measured",
///    not proof nothing changed. This record carries no topology delta and marks
///    itself as compatibility-only in its Metadata.
///  - ContradictsExpected (HardInconsistency) likewise holds only when the counts
///    were measured.
/// </summary>
public static class ExecutorGeometryEvidence
{
    /// <summary>
    /// The producer-side tokens for the spatial check's outcome — what the geometry
    /// block's spatialCheck field carries, matched verbatim against this dictionary
    /// rather than parsed: an unrecognized or missing token degrades to NotDeclared
    /// via SpatialOutcomeOf's own fallback.
    /// </summary>
    private static readonly IReadOnlyDictionary<SpatialOutcome, string> SpatialCheckTokens =
        new Dictionary<SpatialOutcome, string>
        {
            [SpatialOutcome.NotDeclared] = "notDeclared",
            [SpatialOutcome.Contained] = "contained",
            [SpatialOutcome.Reached] = "reached",
            [SpatialOutcome.Violated] = "violated",
            [SpatialOutcome.Unchecked] = "unchecked",
        };

    /// <summary>
    /// The key under which the geometry block carries its spatial check outcome,
    /// one of SpatialCheckTokens' own tokens.
    /// </summary>
    public const string SpatialCheckKey = "spatialCheck";

    /// <summary>
    /// Every SpatialOutcome has a token, so this lookup throws only for a value added to the enum
    /// but not to the dictionary.
    /// </summary>
    public static string SpatialCheckToken(SpatialOutcome outcome) => SpatialCheckTokens[outcome];

    private static SpatialOutcome SpatialOutcomeOf(string? token)
    {
        // Tokens are matched case-sensitively; null, unknown or differently cased tokens all fall
        // back to NotDeclared.
        return SpatialCheckTokens.Where(pair => string.Equals(pair.Value, token, StringComparison.Ordinal))
            .Select(pair => pair.Key)
            .DefaultIfEmpty(SpatialOutcome.NotDeclared)
            .First();
    }

    public const string EvidenceSource = "FeatureOperatorBase.GeometryOutcome";

    /// <summary>
    /// Builds evidence from a result document's "verification" block, if one is
    /// present. Looks for it at the result root first, then under "details".
    /// Returns null, never fabricates, when the block, its "geometry" object or
    /// that object's required hadChange field can't be read.
    /// </summary>
    public static VerificationEvidence? TryCreate(JsonElement resultRoot, MutationReceipt mutation)
    {
        var detailsRoot = TryFindVerification(resultRoot);
        // hadChange has to be a JSON boolean; a string "true" or a missing field returns null
        // rather than guessing.
        if (detailsRoot is not { } node
            || !node.TryGetProperty("geometry", out var geometry)
            || geometry.ValueKind != JsonValueKind.Object
            || !TryReadBool(geometry, "hadChange", out var hadChange))
        {
            return null;
        }

        // Anything other than a string, including a number, is treated as if no verdict were
        // published.
        string? consistency = node.TryGetProperty("geometryConsistency", out var consistencyEl)
            && consistencyEl.ValueKind == JsonValueKind.String
                ? consistencyEl.GetString()
                : null;

        // Both verdicts are matched exactly and case-sensitively, so any other value is neither a
        // match nor a contradiction.
        bool consistent = string.Equals(consistency, "Consistent", StringComparison.Ordinal);
        bool contradicts = string.Equals(consistency, "HardInconsistency", StringComparison.Ordinal);
        // A missing or non-boolean countsMeasured reads as not measured, which blocks both
        // MatchesExpected and ContradictsExpected.
        bool countsMeasured = TryReadBool(geometry, "countsMeasured", out var countsMeasuredFlag) && countsMeasuredFlag;

        // Spatial outcome, if the producer declared one — read from its own key, so its
        // absence reads as NotDeclared; it only shapes the summary, never MatchesExpected.
        SpatialOutcome spatialCheck = SpatialOutcomeOf(
            geometry.TryGetProperty(SpatialCheckKey, out var spatialCheckEl)
            && spatialCheckEl.ValueKind == JsonValueKind.String
                ? spatialCheckEl.GetString()
                : null);

        // Successful and Semantic are always true here; whether the result holds is carried only
        // by MatchesExpected and ContradictsExpected.
        return new VerificationEvidence
        {
            Kind = VerificationEvidenceKind.Geometry,
            Source = EvidenceSource,
            MutationId = mutation.MutationId,
            Target = mutation.ComponentPath ?? mutation.TargetDocument,
            Successful = true,
            Semantic = true,
            Changed = hadChange,
            MatchesExpected = consistent && countsMeasured && hadChange,
            ContradictsExpected = contradicts && countsMeasured,
            Before = "pre-mutation geometry snapshot",
            After = geometry.GetRawText(),
            Summary = Describe(consistency, spatialCheck),
            Metadata = new Dictionary<string, string> { ["compatibilityOnly"] = "true" },
        };
    }

    private static string Describe(string? consistency, SpatialOutcome spatialCheck)
    {
        // A missing verdict is called out explicitly so the reader sees why no match was claimed.
        string reading = consistency is null
            ? "The executor compared pre/post body topology and volume; no consistency verdict was published, so this is not treated as a match. "
            : $"The executor compared pre/post body topology and volume; geometry consistency = {consistency}. ";
        string where = spatialCheck switch
        {
            SpatialOutcome.Contained =>
                "The feature's measured extent lies inside the region the operation targeted; that is containment, not proof that every requested target was built.",
            SpatialOutcome.Reached =>
                "The feature's measured extent meets the region the operation targeted; that shows it reached the region, not that it stays inside it or that every requested target was built.",
            SpatialOutcome.Violated =>
                "The feature's measured extent fails the placement check against the region the operation targeted.",
            SpatialOutcome.Unchecked =>
                "A placement check was declared but could not run, so WHERE it landed is unmeasured.",
            _ => "WHERE it landed was NOT measured for this operation — counts and volume only.",
        };
        // Every summary carries the self-report caveat whatever the outcome, so this evidence
        // never reads as an independent check.
        return $"{reading}{where} This is the operation reporting on itself, so it corroborates the KIND of change and never stands as an independent read of the model.";
    }

    private static JsonElement? TryFindVerification(JsonElement resultRoot)
    {
        if (resultRoot.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A verification block at the root takes precedence; details is consulted only when the
        // root has none or it isn't an object.
        if (resultRoot.TryGetProperty("verification", out var rootVerification)
            && rootVerification.ValueKind == JsonValueKind.Object)
        {
            return rootVerification;
        }

        // A details.verification that isn't a JSON object is ignored and yields null.
        return resultRoot.TryGetProperty("details", out var details)
            && details.ValueKind == JsonValueKind.Object
            && details.TryGetProperty("verification", out var detailsVerification)
            && detailsVerification.ValueKind == JsonValueKind.Object
                ? detailsVerification
                : null;
    }

    private static bool TryReadBool(JsonElement owner, string name, out bool value)
    {
        // value is reset to false on every failed read, so callers reading it without checking the
        // return still get false.
        value = false;
        if (!owner.TryGetProperty(name, out var element)
            || element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            return false;
        }

        value = element.GetBoolean();
        return true;
    }
}
