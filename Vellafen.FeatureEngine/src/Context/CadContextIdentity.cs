/*
 * Parses a JSON target reference that names a CAD document, configuration, component, owning
 * feature or sketch and an optional geometry fingerprint, then compares a captured reference with
 * a freshly resolved one. TryParse turns a JsonElement into a CadTargetRef or a validation error.
 * Validate checks the fields in a fixed order and returns the first TARGET_CONTEXT_CHANGED
 * failure, or null when everything matches. Strings compare ordinally ignoring case, with null
 * equal to empty, and geometry numbers must agree within a fixed millimetre tolerance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Context;

public sealed record CadTargetRef
{
    /// <summary>
    /// TryParse rejects any value other than this. A JSON object that omits "version" keeps the
    /// initializer value, so it is accepted as version 1.
    /// </summary>
    public const int CurrentVersion = 1;

    [JsonPropertyName("version")]
    public int Version { get; init; } = CurrentVersion;

    [JsonPropertyName("documentPath")]
    public string DocumentPath { get; init; } = "";

    [JsonPropertyName("documentConfiguration")]
    public string? DocumentConfiguration { get; init; } = "";

    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }

    [JsonPropertyName("referencedConfiguration")]
    public string? ReferencedConfiguration { get; init; }

    [JsonPropertyName("assemblyEntityPid")]
    public string? AssemblyEntityPid { get; init; }

    [JsonPropertyName("owningFeature")]
    public string? OwningFeature { get; init; }

    [JsonPropertyName("owningSketch")]
    public string? OwningSketch { get; init; }

    [JsonPropertyName("expectedFeatureType")]
    public string? ExpectedFeatureType { get; init; }

    [JsonPropertyName("geometry")]
    public CadGeometryFingerprint? Geometry { get; init; }

    /// <summary>
    /// Returns true only with a non-null target and a null error. On every false path the target is
    /// cleared and the error explains the rejection.
    /// </summary>
    public static bool TryParse(
        JsonElement element,
        out CadTargetRef? target,
        out OperationResult? error)
    {
        target = null;
        error = null;
        // Rejecting non-objects here gives arrays, strings and nulls a clear message instead of a
        // serializer exception.
        if (element.ValueKind != JsonValueKind.Object)
        {
            error = OperationResult.ValidationFailed(
                "targetRef must be a JSON object.");
            return false;
        }

        try
        {
            // Property names match ignoring case, so "DocumentPath" binds just like
            // "documentPath". Type mismatches surface as JsonException and are caught below.
            target = JsonSerializer.Deserialize<CadTargetRef>(element.GetRawText(),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException exception)
        {
            error = OperationResult.ValidationFailed(
                "targetRef is invalid: " + exception.Message);
            return false;
        }

        // For example, {"version":2,"documentPath":"a"} fails with "version must be 1; received
        // 2". The null branch prints "null" because there is no version to show.
        if (target is null || target.Version != CurrentVersion)
        {
            error = OperationResult.ValidationFailed(
                $"targetRef version must be {CurrentVersion}; received {target?.Version.ToString() ?? "null"}.");
            target = null;
            return false;
        }
        // A reference with only whitespace as its path is treated as missing, because the
        // validator compares documents first.
        if (string.IsNullOrWhiteSpace(target.DocumentPath))
        {
            error = OperationResult.ValidationFailed(
                "targetRef.documentPath is required.");
            target = null;
            return false;
        }
        return true;
    }
}

public sealed record CadGeometryFingerprint
{
    [JsonPropertyName("kind")]
    public string Kind { get; init; } = "";

    [JsonPropertyName("entityCount")]
    public int EntityCount { get; init; }

    [JsonPropertyName("primarySizeMm")]
    public double? PrimarySizeMm { get; init; }

    [JsonPropertyName("boundsMm")]
    public double[]? BoundsMm { get; init; }

    /// <summary>Type-specific 2D signature from SketchShapeFingerprint. The
    /// Python bridge emits this for every sketch target; it is intentionally
    /// absent for non-2D targets whose generic bounds fields still apply.</summary>
    [JsonPropertyName("signature")]
    public string Signature { get; init; } = "";
}

/// <summary>
/// Verifies that a target returned by a SketchReferenceStore refers to the same
/// model/component/feature and the same 2D geometry fingerprint. A mismatch
/// reports a recoverable target failure before the wrapped OEC operation mutates
/// SolidWorks.
/// </summary>
public static class CadTargetRefValidator
{
    /// <summary>
    /// Applied separately to PrimarySizeMm and to each bounds element. For example, 10.004 against
    /// 10.013 differs by 0.009 and passes, while a 0.011 difference fails.
    /// </summary>
    private const double GeometryToleranceMm = 0.01;

    /// <summary>
    /// The checks run from the broadest context to geometry, and the first mismatch wins. A changed
    /// document is therefore reported as a document change even when the feature also differs.
    /// </summary>
    public static OperationResult? Validate(CadTargetRef expected, CadTargetRef current)
    {
        // Unlike the later fields, the document path is compared through DocumentPath.Same rather
        // than this class's Same helper.
        if (!DocumentPath.Same(expected.DocumentPath, current.DocumentPath))
        {
            return ContextChanged(
                "document", expected.DocumentPath, current.DocumentPath);
        }
        if (!Same(expected.DocumentConfiguration, current.DocumentConfiguration))
        {
            return ContextChanged(
                "document configuration",
                expected.DocumentConfiguration,
                current.DocumentConfiguration);
        }
        if (!Same(expected.ComponentPath, current.ComponentPath))
        {
            return ContextChanged(
                "component path", expected.ComponentPath, current.ComponentPath);
        }
        if (!Same(expected.ReferencedConfiguration, current.ReferencedConfiguration))
        {
            return ContextChanged(
                "referenced component configuration",
                expected.ReferencedConfiguration,
                current.ReferencedConfiguration);
        }
        // These three fields share one generic message, so the result does not say which of them
        // differed.
        if (!Same(expected.OwningFeature, current.OwningFeature) ||
            !Same(expected.OwningSketch, current.OwningSketch) ||
            !Same(expected.ExpectedFeatureType, current.ExpectedFeatureType))
        {
            return OperationResult.TargetFailure(
                "TARGET_CONTEXT_CHANGED",
                "The target's owning feature, sketch, or feature type changed after it was captured.",
                "Run get_selection/list_features again and retry with the fresh targetRef.");
        }
        if (!GeometryMatches(expected.Geometry, current.Geometry))
        {
            return OperationResult.TargetFailure(
                "TARGET_CONTEXT_CHANGED",
                "The target geometry no longer matches the captured geometry fingerprint.",
                "The model was rebuilt or edited. Resolve the intended geometry again and retry.");
        }
        return null;
    }

    // Internal for deterministic rotation/reordering/drift-shape regression
    // tests in CadTargetRefCorrectionTests. Null fields are a legitimate
    // validation subset. A present signature is required and authoritative for
    // the 2D geometry fingerprint. Bounds are retained only as a coarse guard
    // for a valid higher-fidelity signature; once that signature is exhausted,
    // bridge.py independently uses only PCA + unordered normalized shape.
    internal static bool GeometryMatches(
        CadGeometryFingerprint? expected,
        CadGeometryFingerprint? current)
    {
        // An expected reference without a fingerprint imposes no geometry check. A captured
        // fingerprint, however, requires one to be present now.
        if (expected is null)
        {
            return true;
        }
        if (current is null)
        {
            return false;
        }
        if (!Same(expected.Kind, current.Kind) ||
            expected.EntityCount != current.EntityCount)
        {
            return false;
        }
        // A blank expected signature skips this test. A non-blank one must equal the current
        // signature ignoring case.
        if (!string.IsNullOrWhiteSpace(expected.Signature) &&
            !Same(expected.Signature, current.Signature))
        {
            return false;
        }
        // PrimarySizeMm must be present on both sides or on neither. That also means the ! on the
        // current value below cannot meet null.
        if (expected.PrimarySizeMm.HasValue != current.PrimarySizeMm.HasValue)
        {
            return false;
        }
        if (expected.PrimarySizeMm.HasValue &&
            Math.Abs(expected.PrimarySizeMm.Value - current.PrimarySizeMm!.Value)
            > GeometryToleranceMm)
        {
            return false;
        }
        // Missing expected bounds end the comparison with a match. Otherwise the arrays must have
        // the same length and agree element by element.
        if (expected.BoundsMm is null)
        {
            return true;
        }
        if (current.BoundsMm is null ||
            expected.BoundsMm.Length != current.BoundsMm.Length)
        {
            return false;
        }
        for (int i = 0; i < expected.BoundsMm.Length; i++)
        {
            if (Math.Abs(expected.BoundsMm[i] - current.BoundsMm[i]) > GeometryToleranceMm)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Null expected or current values print as empty quotes, so a field that was cleared shows as
    /// ''.
    /// </summary>
    private static OperationResult ContextChanged(
        string field,
        string? expected,
        string? current)
    {
        const string errorCode = "TARGET_CONTEXT_CHANGED";
        return OperationResult.TargetFailure(
            errorCode,
            $"Target {field} changed: expected '{expected ?? ""}', current '{current ?? ""}'.",
            "Reactivate the original document/configuration or capture a fresh targetRef.");
    }

    /// <summary>
    /// Null and "" count as equal, and "Default" matches "default". Configuration and component
    /// fields that are absent on one side and empty on the other therefore do not report a change.
    /// </summary>
    private static bool Same(string? left, string? right) =>
        string.Equals(left ?? "", right ?? "",
            StringComparison.OrdinalIgnoreCase);
}
