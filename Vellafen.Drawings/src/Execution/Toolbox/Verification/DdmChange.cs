using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>One element that came into being, went away, or was altered between
/// two snapshots.</summary>
internal sealed record DdmChange(DdmElement Element, DdmChangeKind Kind, FieldChange? Alteration)
{
    /// <summary>
    /// Changes are matched and ordered by this key, the element's identity across both snapshots.
    /// </summary>
    public DdmElementKey Key => this.Element.Key;

    /// <summary>The alteration's field; <c>null</c> when the element was created or
    /// deleted.</summary>
    public DdmField? Field => this.Alteration?.Field;

    /// <summary>The same sentence the handlers speak: which element, and what was
    /// done to it.</summary>
    public string Describe() => this.Alteration is { } alteration
        ? $"{this.Element.Name} {alteration.Describe()}"
        : DdmFields.Census.Count.TryGetValue(this.Key.Kind, out var census)
            ? $"{this.Element.Name} {this.CensusChange(census).Describe()}"
            : this.Kind == DdmChangeKind.Appeared
                ? $"{this.Element.Name} appeared"
                : $"{this.Element.Name} is gone";

    // An element that came into being or went away is told as its count moving
    // from or to nothing.
    private FieldChange CensusChange(DdmField census) => this.Kind == DdmChangeKind.Appeared
        ? new FieldChange(census, DdmValue.Count(Uncounted), this.Element.Value(census))
        : new FieldChange(census, this.Element.Value(census), DdmValue.Count(Uncounted));

    /// <summary>
    /// Compares the field by reference, so it matches only the very field instance held in the
    /// census or the alteration, not an equal copy.
    /// </summary>
    public bool Alters(DdmElementKey key, DdmField field) => this.Key == key && ReferenceEquals(this.Field, field);

    /// <summary>The difference between two snapshots of the same drawing, in one
    /// deterministic order: by kind, then sheet, owner, and id.</summary>
    /// <remarks>
    /// <para>One reader runs before an operation, a second after it, and the two are
    /// compared; what the operation did is what is left over. The comparison descends
    /// to the field, so the proof names the property that changed, whether the
    /// operation announced it or not. What the operation was <i>asked</i> to do is
    /// not evidence of what it did.</para>
    /// <para>When <paramref name="clockDriftIsNoChange"/> is set, a field that merely
    /// drifted on an element that reads the clock — a date on a note — is not counted
    /// as a change.</para>
    /// </remarks>
    public static IReadOnlyList<DdmChange> Between(
        IReadOnlyDictionary<DdmElementKey, DdmElement> before,
        IReadOnlyDictionary<DdmElementKey, DdmElement> after,
        bool clockDriftIsNoChange)
    {
        var changes = new List<DdmChange>();
        // The union lists each key once, so an element in both snapshots is weighed once rather
        // than twice.
        foreach (var key in InOrder(before.Keys.Union(after.Keys)))
        {
            // A key absent from a snapshot reads as null here; that is what separates an
            // appearance from a disappearance.
            var was = before.GetValueOrDefault(key);
            var now = after.GetValueOrDefault(key);
            if (was is null && now is not null)
            {
                changes.Add(new DdmChange(now, DdmChangeKind.Appeared, null));
            }
            else if (was is not null && now is null)
            {
                changes.Add(new DdmChange(was, DdmChangeKind.Disappeared, null));
            }
            else if (was is not null && now is not null)
            {
                // An element present in both snapshots yields one change per differing field, or
                // none at all when every field matches.
                changes.AddRange(Altered(was, now, clockDriftIsNoChange));
            }
        }

        return changes;
    }

    /// <summary>The census count of an element that is not there.</summary>
    private const int Uncounted = 0;

    /// <summary>Every field on which the two snapshots of one element differ, in
    /// field order.</summary>
    private static IEnumerable<DdmChange> Altered(
        DdmElement was, DdmElement now, bool clockDriftIsNoChange) =>
        now.Values
            .Where(pair => was.Carries(pair.Field))
            .Select(pair => new FieldChange(pair.Field, was.Value(pair.Field), pair.Value))
            .Where(change => !change.Before.Same(change.After)
                && !(clockDriftIsNoChange && now.ReadsTheClock && change.Drifted))
            .Select(change => new DdmChange(now, DdmChangeKind.Altered, change));

    /// <summary>
    /// Sheet, owner and id are ordered ordinally, so the same two snapshots always list their
    /// changes in the same order whatever the current culture.
    /// </summary>
    private static IEnumerable<DdmElementKey> InOrder(IEnumerable<DdmElementKey> keys) =>
        keys
            .OrderBy(key => key.Kind)
            .ThenBy(key => key.Sheet, StringComparer.Ordinal)
            .ThenBy(key => key.Owner, StringComparer.Ordinal)
            .ThenBy(key => key.Id, StringComparer.Ordinal);
}
