using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.FeatureEngine.Base;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>
/// What changed between two DDM snapshots, keyed by element identity.
///
/// It answers three different questions rather than one number:
/// <see cref="Appeared"/>, <see cref="Disappeared"/> and <see cref="Changed"/>.
/// </summary>
/// <param name="Appeared">The elements the after-model has and the before-model does not.</param>
/// <param name="Disappeared">The elements the before-model had and the after-model does not.</param>
/// <param name="Changed">The fields whose value differs between the two models.</param>
/// <param name="UnreadOnlyBefore">What only the before-model could not read.</param>
/// <param name="UnreadOnlyAfter">What only the after-model could not read.</param>
/// <param name="Summary">A one-line description of the report.</param>
public sealed record DdmChangeReport(
    IReadOnlyList<DdmElementReport> Appeared,
    IReadOnlyList<DdmElementReport> Disappeared,
    IReadOnlyList<DdmFieldReport> Changed,
    IReadOnlyList<string> UnreadOnlyBefore,
    IReadOnlyList<string> UnreadOnlyAfter,
    string Summary)
{
    /// <summary>The position tolerance: a tenth of a millimetre.</summary>
    public double PositionToleranceMm => 0.1;

    private const string Moment = "change";
    private const string KeySeparator = "/";
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
        WriteIndented = true
    };

    public static DdmChangeReport Between(DrawingDocumentModel before, DrawingDocumentModel after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        var reads = new GroupReads(before, after);
        var appeared = Elements(reads.Changes, DdmChangeKind.Appeared);
        var disappeared = Elements(reads.Changes, DdmChangeKind.Disappeared);
        // Changes without an alteration are appearances or disappearances, which are already
        // counted above, so they are filtered out here rather than reported as empty field
        // changes.
        var changed = reads.Changes
            .Select(change => change.Alteration is { } alteration ? Field(change, alteration) : null)
            .OfType<DdmFieldReport>()
            .ToList();
        // The unread lists are symmetric differences: a subject neither model could read appears
        // in neither list, so only one-sided gaps are reported, in ordinal order.
        return new DdmChangeReport(
            appeared,
            disappeared,
            changed,
            Ordered(reads.Gaps.UnreadBefore.Except(reads.Gaps.UnreadAfter)),
            Ordered(reads.Gaps.UnreadAfter.Except(reads.Gaps.UnreadBefore)),
            Summarize(reads, appeared.Count, disappeared.Count, changed.Count));
    }

    public string Serialize() => JsonSerializer.Serialize(this, Json);

    private static IReadOnlyList<DdmElementReport> Elements(IEnumerable<DdmChange> changes, DdmChangeKind kind) =>
        changes
            .Where(change => change.Kind == kind)
            .Select(change => new DdmElementReport(
                change.Key.Kind,
                KeyOf(change.Key),
                HandleOf(change.Element),
                change.Element.OwnerView,
                FieldsOf(change.Element)))
            .ToList();

    /// <summary>
    /// A field's two readings as the DDM shows them, with the metric displacement
    /// beside them for positions.
    /// </summary>
    private static DdmFieldReport Field(DdmChange change, FieldChange alteration) => new(
        change.Key.Kind,
        KeyOf(change.Key),
        HandleOf(change.Element),
        change.Element.OwnerView,
        alteration.Field.Name,
        alteration.Field.Placement,
        Shown(alteration.Before),
        Shown(alteration.After),
        Displacement(alteration));

    /// <summary>
    /// Only a placement field shaped as a point yields a displacement, and only when both readings
    /// parse as coordinates; anything else gives null, which the JSON options then omit. Each axis
    /// is after minus before, converted from metres, so a move from 0.010 to 0.0125 reports 2.5 mm.
    /// Zip stops at the shorter list, so points of unequal length compare only their shared axes.
    /// </summary>
    private static IReadOnlyList<double>? Displacement(FieldChange alteration) =>
        alteration.Field is { Placement: true, Shape: DdmValueShape.Point }
        && alteration.Before.AsCoordinates() is { } was
        && alteration.After.AsCoordinates() is { } now
            ? was.Zip(now, (w, n) => UnitConvert.MetersToMm(n - w)).ToList()
            : null;

    /// <summary>An element's own fields as the DDM itself shows them.</summary>
    private static IReadOnlyDictionary<string, string> FieldsOf(DdmElement element)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        // A later value for the same field name overwrites an earlier one, so each name appears
        // once in the report.
        foreach (var (field, value) in element.Values) fields[field.Name] = Shown(value);
        return fields;
    }

    /// <summary>How the DDM shows a value: its text when it has one, otherwise its display form.</summary>
    private static string Shown(DdmValue value) => value.AsText() ?? value.Show();

    private static string KeyOf(DdmElementKey key)
    {
        // Empty parts are dropped before joining, so a document-level key reads "Sheet1/Note2"
        // rather than "Sheet1//Note2", and a sheet key is just its id.
        var parts = new[] { key.Sheet, key.Owner, key.Id }.Where(part => part.Length > 0);
        return string.Join(KeySeparator, parts);
    }

    /// <summary>
    /// Only the first handle is reported; an element without handles serializes with no handle
    /// property.
    /// </summary>
    private static string? HandleOf(DdmElement element) => element.Handles.FirstOrDefault();

    private static IReadOnlyList<string> Ordered(IEnumerable<string> subjects) =>
        subjects.OrderBy(subject => subject, StringComparer.Ordinal).ToList();

    private static string Summarize(GroupReads reads, int appeared, int disappeared, int changed)
    {
        var changes = reads.Changes
            .Select(change => (change.Key.Kind.ToString(), Describe: change.Describe()))
            .ToList();
        // With no changes the summary is just the three counts; otherwise the detail list is
        // bounded and the overflow is labelled with MoreChanges.
        var detail = changes.Count == 0 ? "" : ": " + DocumentModelDiff.Bounded(changes, MoreChanges);
        // The completeness note is appended only when the two sides could not read equally much,
        // so a clean comparison ends at the counts and details.
        var complete = reads.Gaps.EquallyComplete ? "" : "; " + reads.Gaps.Describe(Moment);
        return $"{appeared} appeared, {disappeared} disappeared, {changed} changed" + detail + complete;
    }

    private const string MoreChanges = "change(s)";
}
