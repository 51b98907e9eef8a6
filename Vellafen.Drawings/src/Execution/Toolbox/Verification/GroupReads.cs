namespace Vellafen.Drawings.Execution.Toolbox.Verification;

using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;

// What the listings read of a document before and after a group: the
// after reading under the names before (Renames), the reads the listings
// reported incomplete (ReadGaps), the changes between the two readings
// and the views either reading holds.
//
// The diff toward before omits the subjects a listing did not read, so
// neither a changed section nor a stale identity is guessed.
//
internal sealed class GroupReads
{
    internal const string Moment = "group";

    public GroupReads( DrawingDocumentModel before, DrawingDocumentModel after )
    {
        // Order matters: renames are paired from the raw after reading, and only then is that
        // reading rewritten under the names before, so Before and After share keys.
        Before    = DdmElementReader.Read( before );
        var raw   = DdmElementReader.Read( after );
        Renames   = Verification.Renames.Between( Before, raw );
        After     = Renames.InTheNamesBefore( raw );
        // Gap subjects on the after side are mapped through the renamed list subjects, so a family
        // read under a sheet's new name is compared against the same family under its old name.
        Gaps      = ReadGaps.Between( before, after ).AfterIn( Renames.ListSubjects() );
        // WasRead then drops any change that rests on a family or field that one side left unread.
        Changes   = DdmChange.Between( Before, After, Gaps.EquallyComplete )
                             .Where( WasRead )
                             .ToList();
        // Each view appears once: a view both readings hold comes from the before reading.
        Views     = Before.Values
                          .Concat( After.Values.Where( view => !Before.ContainsKey( view.Key ) ) )
                          .Where( element => element.Key.Kind is DdmElementKind.View )
                          .ToList();
    }

    public ReadGaps Gaps { get; }
    public Renames Renames { get; }

    public IReadOnlyDictionary<DdmElementKey, DdmElement> Before { get; }
    public IReadOnlyDictionary<DdmElementKey, DdmElement> After { get; }

    public IReadOnlyList<DdmChange> Changes { get; }
    public IReadOnlyList<DdmElement> Views { get; }

    /// <summary>
    /// A null key yields null; otherwise the before element is preferred.
    /// </summary>
    public DdmElement? Either( DdmElementKey? key )
        => key is not null
               ? Before.GetValueOrDefault( key ) ?? After.GetValueOrDefault( key )
               : null;

    // Whether a sheet the statement named is held, under its name before,
    // in either reading.
    //
    public bool Holds( string sheet )
        => Before.ContainsKey( DdmElementKey.OfSheet( Renames.Sheet( sheet ) ) )
           || After.ContainsKey( DdmElementKey.OfSheet( Renames.Sheet( sheet ) ) );

    public string? FailedToList( DdmElement element )
        => Gaps.FailedToList( element.ListedBy, Moment );

    public string? FailedToListAny( IEnumerable<string> subjects )
        => subjects.Select( subject => Gaps.FailedToList( subject, Moment ) )
                   .FirstOrDefault( failed => failed is not null );

    public string? FailedToReadAfter( DdmElement after, DdmField field )
    {
        var reason = after.Unread.GetValueOrDefault( field );
        return reason is not null ? ReadGaps.FailedAfter( reason, Moment ) : null;
    }

    public string? FailedToReadBefore( DdmElement before, DdmField field )
    {
        var reason = before.Unread.GetValueOrDefault( field );
        return reason is not null ? ReadGaps.FailedBefore( reason, Moment ) : null;
    }

    // A change is reported only where both sides were conclusive: an
    // element appearing or disappearing because one of the two listings
    // did not read its family says nothing about the document, nor does
    // a field either reading left unread.
    //
    private bool WasRead( DdmChange change )
        => change.Kind switch
           {
               DdmChangeKind.Appeared    => !Unread( Gaps.UnreadBefore, change.Element ),
               DdmChangeKind.Disappeared => !Unread( Gaps.UnreadAfter, change.Element ),
               _ when change.Field is { } field
                   => !change.Element.Unread.ContainsKey( field )
                      && Before.GetValueOrDefault( change.Key )?.Unread.ContainsKey( field ) is not true,
               _ => true,
           };

    /// <summary>
    /// An element with no listing subject is never treated as unread.
    /// </summary>
    private static bool Unread( IReadOnlySet<string> unread, DdmElement element )
    {
        var subject = element.ListedBy;
        return subject is not null && unread.Contains( subject );
    }
}
