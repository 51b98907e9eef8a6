/*
 * Decides what one statement of a group achieved by comparing the element read-backs taken before
 * and after the group, and returns a Proven, NotObserved, Missing or Unobservable judgement. Judge
 * dispatches on the scope's requirement, handing alignment and added table rows to their own
 * judges and handling the rest here. Each check first locates its subject in the before and after
 * reads, then confirms the field exists, the requested values resolved and the reads succeeded,
 * and only then compares values. Proven and NotObserved judgements also carry a predicate that
 * selects the recorded changes bearing on the verdict.
 */
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

// JUDGES THE OBSERVED, NOT THE PLANNED.
//
// What a group ACHIEVED, asked of the read-backs that were taken before and after it ran and of
// nothing else -- never of the operation that was requested.
internal static class RequirementJudge
{
    /// <summary>
    /// Joins several field readings or change descriptions into one message.
    /// </summary>
    const string Separator = "; ";

    /// <summary>
    /// A delta with no requirement but a stated reason is judged Unobservable with that reason,
    /// without consulting the reads.
    /// </summary>
    public static Judgement Judge(GroupReads reads, StatementScope scope) => scope.Delta switch
    {
        { Requires: null, UnobservableBecause: { } because } => Judgement.Unobservable(because),
        { Requires: var requirement } => Judge(reads, scope, requirement!),
    };

    static Judgement Judge(GroupReads reads, StatementScope scope, OpRequirement requirement)
    {
        switch (requirement)
        {
            case SetsFields sets:
                return Sets(reads, scope, sets);

            case ShrinksField shrinks:
                return Shrinks(reads, scope, shrinks);

            case LinesUpWith aligns:
                return AlignmentJudge.Judge(reads, scope, aligns);

            case RemovesTarget:
                return Removes(reads, scope);

            case MentionsText mentions:
                return Mentions(reads, scope, mentions);

            case AddsTableRow adds:
                return AddedRowJudge.Judge(reads, scope, adds);

            case WritesProperty writes:
                return Writes(reads, scope, writes);
        }

        // A requirement type not matched above ends here, and the message names the statement's
        // op.
        throw new ArgumentOutOfRangeException(nameof(requirement), requirement,
            scope.Statement.Op + " declares a requirement the read-back does not judge");
    }

    static Judgement Sets(GroupReads reads, StatementScope scope, SetsFields sets)
    {
        // The subject key comes from the element kind of the first value's field, so every listed
        // field is checked on that one element, and at least one value is expected.
        var key = scope.Subject(sets.Values[0].Field.Kind);
        // An absent key or no element after the group goes to NotThere, while a null before means
        // the element appeared during the group.
        if (Subject(reads, key) is not (var before, { } after))
            return NotThere(reads, scope, key);

        // The first field the element cannot carry makes the result Missing rather than a value
        // mismatch.
        var unobserved = sets.Values.FirstOrDefault(value => !after.Carries(value.Field));
        if (unobserved is not null)
            return Judgement.Missing(Mismatch(after, unobserved.Field));

        // Values the scope cannot resolve are dropped, and if none remain the first value's
        // resolution failure explains the Unobservable result.
        var asked = sets.Values
            .Select(value => (value.Field, Wanted: scope.Requested(value.Value)))
            .Where(value => value.Wanted is not null)
            .ToList();
        if (asked.Count == 0)
            return Judgement.Unobservable(scope.Unresolved(sets.Values[0].Value));

        // Fields that failed to read are left out of the description but stay in asked, so Unread
        // still reports them below.
        var named = asked.Where(value => !after.Unread.ContainsKey(value.Field)).ToList();
        // Gives text such as "Width 10 -> 12" or "Width reads 12" for a new element, with ", not
        // the requested 15" appended on a mismatch.
        string Seen((DdmField Field, DdmValue? Wanted) value)
        {
            var shown = after.Value(value.Field);
            var change = before is not null
                ? $"{value.Field} {before.Value(value.Field).Show()} -> {shown.Show()}"
                : $"{value.Field} reads {shown.Show()}";
            return value.Wanted is { } wanted && !shown.Same(wanted) ? $"{change}, not the requested {wanted.Show()}" : change;
        }
        var does = $"{after.Name} {string.Join(Separator, named.Select(Seen))}";
        // A field matches only when it is the same instance as an asked field, by reference.
        bool Recorded(DdmChange change) => change.Key == after.Key
                                        && asked.Any(value => ReferenceEquals(change.Field, value.Field));
        // A wrong value among the fields that did read wins over any read failure.
        if (named.Any(value => value.Wanted is { } wanted && !after.Value(value.Field).Same(wanted)))
            return Judgement.NotObserved(does, Recorded);

        // Only when every asked field read and matched is the result Proven; one failed read makes
        // it Unobservable.
        var failed = Unread(reads, after, asked.Select(value => value.Field));
        if (failed is null)
            return Judgement.Proven(does, Recorded);

        return Judgement.Unobservable(failed);
    }

    static Judgement Shrinks(GroupReads reads, StatementScope scope, ShrinksField shrinks)
    {
        var key = scope.Subject(shrinks.Field.Kind);
        if (Subject(reads, key) is not (var made, { } after))
            return NotThere(reads, scope, key);

        if (!after.Carries(shrinks.Field))
            return Judgement.Missing(Mismatch(after, shrinks.Field));
        // No before element means it was created in the group, so no earlier size exists to
        // compare against.
        if (made is null)
            return Judgement.Unobservable($"{after.Name} was made in this group, so what it shrank from was never read");

        // A failure reading the before value is reported ahead of one reading the after value.
        if ((reads.FailedToReadBefore(made, shrinks.Field) ?? reads.FailedToReadAfter(after, shrinks.Field)) is { } failed)
            return Judgement.Unobservable(NotRead(Owned(after, shrinks.Field), failed));

        var was = made.Value(shrinks.Field);
        var now = after.Value(shrinks.Field);
        var shown = $"{after.Name} {shrinks.Field} {was.Show()} -> {now.Show()}";
        bool Recorded(DdmChange change) => change.Alters(after.Key, shrinks.Field);
        // An unchanged value counts as not shrinking, so 10 -> 10 is NotObserved.
        if (!now.SmallerThan(was)) return Judgement.NotObserved(shown + ", which is no smaller", Recorded);

        return Judgement.Proven(shown, Recorded);
    }

    static Judgement Removes(GroupReads reads, StatementScope scope)
    {
        // Removal is checked on the statement's own target rather than a key derived from a field
        // kind.
        var key = scope.Statement.Target;
        if (reads.Either(key) is not { } target)
            return NotThere(reads, scope, key);

        // A failed listing is checked first, since absence from the after read proves nothing if
        // the listing did not complete.
        if (reads.FailedToList(target) is { } failed)
            return Judgement.Unobservable(NotRead(target.Name, failed));

        // An element missing before the group is Missing even though it is also absent afterwards.
        if (!reads.Before.ContainsKey(target.Key))
            return Judgement.Missing(target.Name + " was not on the sheet before the group");
        if (!reads.After.ContainsKey(target.Key))
            return Judgement.Proven(target.Name + " is gone",
                change => change.Key == target.Key && change.Kind == DdmChangeKind.Disappeared);

        return Judgement.NotObserved(target.Name + " is still on the sheet",
            change => change.Key == target.Key && change.Kind == DdmChangeKind.Disappeared);
    }

    static Judgement Mentions(GroupReads reads, StatementScope scope, MentionsText mentions)
    {
        // Unresolvable requested values are dropped, and if none remain their labels explain the
        // Unobservable result.
        var wanted = mentions.Values.Select(scope.Requested).OfType<DdmValue>().ToList();
        if (wanted.Count == 0)
            return Judgement.Unobservable(RequestedValue.Unnamed(mentions.Values.Select(value => value.Label)));

        // Only the after read is searched, limited to the elements the Where clause covers.
        var covered = reads.After.Values.Where(element => scope.Covers(mentions.Where, element)).ToList();
        // Pairs each covered element with every mentioned field it carries that read successfully.
        var texts = covered.SelectMany(element => mentions.Fields
            .Where(field => element.Carries(field) && !element.Unread.ContainsKey(field))
            .Select(field => (Element: element, Field: field))).ToList();

        // A change counts when it is on a covered element and either made that element appear or
        // touched a mentioned field.
        bool Relevant(DdmChange change) => covered.Any(element => change.Key == element.Key
                                                               && (change.Kind == DdmChangeKind.Appeared
                                                                   || (change.Field is { } field && mentions.Fields.Contains(field))));
        var changed = reads.Changes
            .Where(Relevant)
            .Select(change => change.Describe()).ToList();
        // Recorded changes are described when there are any, and the current readings are listed
        // otherwise.
        string state = changed.Count > 0
            ? string.Join(Separator, changed)
            : string.Join(Separator, texts.Select(text => $"{text.Element.Name} {text.Field} reads {text.Element.Value(text.Field).Show()}"));

        // Every wanted value must be mentioned by at least one readable text for Proven, and only
        // the first missing value is reported.
        var missing = wanted.Where(value => !texts.Any(text => text.Element.Value(text.Field).Mentions(value))).ToList();
        if (missing.Count == 0)
            return Judgement.Proven(state, Relevant);

        // When the scope's listing failed, a missing mention may only mean the element was never
        // listed.
        if (scope.Unlisted(mentions.Where) is { } error)
            return Judgement.Unobservable($"whether anything{scope.Where(mentions.Where.Scope)} reads {missing[0].Show()} was not read: {error}");

        // A covered element whose field did not read: a check that cannot be made is
        // unobservable, not a claim that the drawing is wrong.
        if (covered.Select(element => Unread(reads, element, mentions.Fields)).OfType<string>().FirstOrDefault() is { } note)
            return Judgement.Unobservable(note);

        // Texts that exist but lack the value give NotObserved, and no readable text at all gives
        // Missing.
        return texts.Count > 0
            ? Judgement.NotObserved($"{state}, which does not read {missing[0].Show()}", Relevant)
            : Judgement.Missing($"nothing{scope.Where(mentions.Where.Scope)} reads {missing[0].Show()}");
    }

    static Judgement Writes(GroupReads reads, StatementScope scope, WritesProperty writes)
    {
        var name = scope.Requested(writes.Name)?.AsText();
        if (name is null)
            return Judgement.Unobservable(scope.Unresolved(writes.Name));

        var wanted = scope.Requested(writes.Value);
        if (wanted is null)
            return Judgement.Unobservable(scope.Unresolved(writes.Value));

        // The property is found by case-insensitive id among the after keys, taking the first
        // match, and no match leaves key null.
        var key = reads.After.Keys.FirstOrDefault(candidate => candidate.Kind == DdmElementKind.Property
                                                            && string.Equals(candidate.Id, name, StringComparison.OrdinalIgnoreCase));
        if (Subject(reads, key) is not (var before, { } after))
            return Judgement.Missing(DdmElementNames.Of(DdmElementKind.Property, name) + " is not on the drawing after the group");

        if (reads.FailedToReadAfter(after, DdmFields.Property.Value) is { } failed)
            return Judgement.Unobservable(NotRead(Owned(after, DdmFields.Property.Value), failed));

        var now = after.Value(DdmFields.Property.Value);
        var shown = before is not null
            ? $"{after.Name} {DdmFields.Property.Value} {before.Value(DdmFields.Property.Value).Show()} -> {now.Show()}"
            : $"{after.Name} appeared reading {now.Show()}";
        // Any change recorded on the property counts, whatever its kind.
        bool Recorded(DdmChange change) => change.Key == after.Key;
        if (!now.Same(wanted))
            return Judgement.NotObserved($"{shown}, not the requested {wanted.Show()}", Recorded);

        return Judgement.Proven(shown, Recorded);
    }

    /// <summary>
    /// When the scope reports the element's listing failed, the absence is Unobservable, and the
    /// name falls back to one built from the key.
    /// </summary>
    internal static Judgement NotThere(GroupReads reads, StatementScope scope, DdmElementKey? key)
    {
        if (key is not null && scope.Unlisted(key) is { } failed)
            return Judgement.Unobservable(NotRead(reads.Either(key)?.Name ?? DdmElementNames.Of(key.Kind, key.Id), failed));

        return Judgement.Missing(Absence(reads, key));
    }

    internal static string NotRead(string name, string failed) => $"{name} was not read: {failed}";

    /// <summary>
    /// Returns the message for the first field whose after read failed, or null when every field
    /// read.
    /// </summary>
    internal static string? Unread(GroupReads reads, DdmElement after, IEnumerable<DdmField> fields) =>
        fields.Select(field => reads.FailedToReadAfter(after, field) is { } failed ? NotRead(Owned(after, field), failed) : null)
              .OfType<string>()
              .FirstOrDefault();

    static string Owned(DdmElement element, DdmField field) => $"{element.Name}'s {field}";

    /// <summary>
    /// Null only for a null key; otherwise either side of the pair may be null.
    /// </summary>
    static (DdmElement? Before, DdmElement? After)? Subject(GroupReads reads, DdmElementKey? key)
    {
        if (key is null)
            return null;

        return (reads.Before.GetValueOrDefault(key), reads.After.GetValueOrDefault(key));
    }

    internal static string Mismatch(DdmElement element, DdmField field) =>
        $"{element.Name} is not a {DdmElementNames.Noun(field.Kind)}, so it has no {field}";

    /// <summary>
    /// An element found on either read is reported as gone, since callers reach this when it is
    /// absent after the group.
    /// </summary>
    static string Absence(GroupReads reads, DdmElementKey? key)
    {
        if (reads.Either(key) is { } element)
            return element.Name + " is gone";

        return key is not null
            ? DdmElementNames.Of(key.Kind, key.Id) + " is on neither read"
            : "the statement names no element the read-back can find";
    }
}
