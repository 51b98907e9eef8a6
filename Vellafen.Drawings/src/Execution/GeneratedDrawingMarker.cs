using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// The on-disk mark of OUR drawings. A hand-authored drawing and a generated
/// one can sit in the same place on disk, and the stamp is what tells them
/// apart. The stamp lives in the drawing's own custom properties.
/// </summary>
public static class GeneratedDrawingMarker
{
    /// <summary>
    /// The custom property name the stamp is written under in the drawing's properties.
    /// </summary>
    public const string PropertyName = "VellafenGenerated";

    /// <summary>
    /// PROVENANCE marks, spelled out. Each says where a value came from: a
    /// <c>copy</c> of a drawing the author once wrote, or a <c>replica</c> of
    /// the model's drawing document template. A value WITHOUT a mark is one
    /// this plugin COMPOSED. The generation follows the mark, for example
    /// <c>replica 2.8.0 2026-06-04T16:38:03Z</c>,
    /// <c>2.8.0 2026-06-04T16:43:48Z</c> (composed), and
    /// <c>copy 2.8.0 2026-06-04T16:47:09Z</c>.
    /// </summary>
    private const string ReplicaMark = "replica ";
    private const string CopyMark = "copy ";

    /// <summary>
    /// Named so the failure reads as its reason. The container answered no
    /// custom property manager, so the stamp could not be written, and a
    /// drawing with no stamp would pass for a hand-authored one.
    /// </summary>
    private const string NoPropertyManager =
        "the drawing answered no custom property manager";

    /// <summary>
    /// The stamp is the mark followed by version and UTC time to the second, e.g. "copy 2.8.0
    /// 2026-06-04T16:47:09Z"; a composed drawing gets an empty mark, so its stamp starts with the
    /// version.
    /// </summary>
    public static string StampValue(string pluginVersion, DateTimeOffset generatedAtUtc,
        DrawingProvenance provenance)
        => MarkOf(provenance)
         + $"{pluginVersion} {generatedAtUtc.UtcDateTime:yyyy-MM-ddTHH:mm:ssZ}";

    private static string MarkOf(DrawingProvenance provenance)
    {
        // Adding a provenance without a case here throws at first use, and also when the marks
        // list below is built, since that list calls this for every enum value.
        var mark = provenance switch
        {
            DrawingProvenance.Composed => "",
            DrawingProvenance.Replicated => ReplicaMark,
            DrawingProvenance.Copied => CopyMark,
            _ => throw new ArgumentOutOfRangeException(nameof(provenance), provenance,
                "a provenance with no stamp mark"),
        };

        return mark;
    }

    /// <summary>
    /// The full alphabet of marks. Derived, so a provenance wears one and at
    /// most one by construction. There is no second list to fall out of step
    /// with <see cref="StampValue"/>.
    /// </summary>
    private static readonly IReadOnlyList<string> ProvenanceMarks =
        Enum.GetValues<DrawingProvenance>().Select(MarkOf).Where(mark => mark.Length > 0).ToList();

    /// <summary>
    /// A blank value counts as no stamp, so a property that exists but is empty or whitespace does
    /// not mark a drawing as ours.
    /// </summary>
    private static bool IsStamp(string value)
        => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Is this the stamp of a drawing this plugin wrote by copying an
    /// authored one?
    /// </summary>
    public static bool IsCopyStamp(string? value)
        => value is { } text
        && text.StartsWith(CopyMark, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Is this a stamp of a drawing this plugin COMPOSED, which means a stamp
    /// that wears no provenance mark?
    /// </summary>
    public static bool IsComposedStamp(string? value)
        => value is { } stamp && IsStamp(stamp)
                              && !ProvenanceMarks.Any(mark => stamp.StartsWith(
                                  mark, StringComparison.OrdinalIgnoreCase));

    public static bool IsStamped(IReadOnlyDictionary<string, string>? titleBlockProperties)
        => StampIn(titleBlockProperties) is not null;

    /// <summary>Is the drawing a REPLICA, minted from the model's own
    /// drawing template?</summary>
    public static bool IsReplicated(IReadOnlyDictionary<string, string>? titleBlockProperties)
        => StampIn(titleBlockProperties) is { } stamp
        && stamp.StartsWith(ReplicaMark, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Takes the first non-blank value under any key the stamp-property test accepts; null when the
    /// dictionary is null or no such key has a value.
    /// </summary>
    private static string? StampIn(IReadOnlyDictionary<string, string>? titleBlockProperties)
        => titleBlockProperties?
            .Where(pair => Vellafen.FeatureEngine.Context.DrawingAuthorship
                .IsStampProperty(pair.Key) && IsStamp(pair.Value))
            .Select(pair => pair.Value)
            .FirstOrDefault();

    /// <summary>
    /// Drops every stamp-property key whatever its value, including blank ones, so a copied
    /// property set never carries the old stamp forward.
    /// </summary>
    public static Dictionary<string, string> WithoutStamp(
        IReadOnlyDictionary<string, string> titleBlockProperties)
        => titleBlockProperties
            .Where(pair => !Vellafen.FeatureEngine.Context.DrawingAuthorship
                .IsStampProperty(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value);

    /// <summary>
    /// One idiom for writing the stamp, so a drawing minted untagged and one
    /// tagged <c>copy</c> cannot drift apart. Returns null on success and the
    /// reason on failure.
    /// </summary>
    public static string? Stamp(
        SolidWorks.Interop.sldworks.IModelDoc2 drawing, DrawingProvenanceStamp stamp)
    {
        try
        {
            // The empty configuration name asks for the document-level custom property manager,
            // which is where the stamp lives.
            var manager = drawing.Extension?.get_CustomPropertyManager("");

            // Both a missing manager and a reason reported by the writer become the same prefixed
            // failure text; null is returned only when the write succeeded.
            return manager is null
                ? Unstamped(NoPropertyManager)
                : DrawingProperty.Stamp(manager, stamp) is { } reason
                    ? Unstamped(reason)
                    : null;
        }
        catch (Exception exception) when (!Vellafen.FeatureEngine.Base.ComConnectionLost.Describes(exception))
        {
            // Any other exception becomes a failure reason instead of escaping; a lost COM
            // connection is excluded and propagates to the caller.
            return Unstamped(exception.Message);
        }
    }

    /// <summary>
    /// Every failure names the property so the message says which stamp was not written.
    /// </summary>
    private static string Unstamped(string why)
        => $"provenance: could not stamp '{PropertyName}': {why}";
}
