namespace Vellafen.Drawings.Execution.Toolbox.Verification;

using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference.Ddm;

// The sheets and views a group renamed, paired from the two readings
// themselves: a sheet by its index, a view by its id. Each pairing maps
// the current name back to the name before, and only a pairing proved by
// exactly one element on each side is followed; anything else pairs with
// nothing and its change stays reported.
//
internal sealed class Renames
{
    // The separator of a dimension id's parts.
    //
    private const char NameSeparator = '@';

    private readonly IReadOnlyDictionary<string, string>       _sheets;
    private readonly IReadOnlyDictionary<(string, string), string> _views;

    private Renames(
        IReadOnlyDictionary<string, string>            sheets,
        IReadOnlyDictionary<(string, string), string>  views )
    {
        _sheets = sheets;
        _views  = views;
    }

    public static Renames Between(
        IReadOnlyDictionary<DdmElementKey, DdmElement> before,
        IReadOnlyDictionary<DdmElementKey, DdmElement> after )
    {
        var sheets = SheetNames( before, after );
        return new Renames( sheets, ViewNames( ViewsById( before ), ViewsById( after ), sheets ) );
    }

    /// <summary>
    /// A sheet that was not renamed maps to itself.
    /// </summary>
    public string Sheet( string sheet ) => _sheets.GetValueOrDefault( sheet, sheet );

    // A read subject under a renamed owner's current name, mapped to the
    // subject it was read under before; subjects claimed by more than one
    // rename, and all others, stay as they are.
    //
    public Func<string, string> ListSubjects()
    {
        // View renames are keyed by their current view name alone, without the sheet. If two
        // renames produce the same current subject, that subject is dropped and stays unmapped, so
        // an ambiguous rename is never followed.
        var renamed = _sheets.Select( sheet => (Now: sheet.Key, Was: sheet.Value) )
                             .Concat( _views.Select( view => (Now: view.Key.Item2, Was: view.Value) ) )
                             .SelectMany( owner => ListReads.Renamed( owner.Now, owner.Was ) )
                             .GroupBy( subject => subject.Now, StringComparer.Ordinal )
                             .Where( group => group.Count() is 1 )
                             .ToDictionary( group => group.Key, group => group.Single().Was, StringComparer.Ordinal );
        return subject => renamed.GetValueOrDefault( subject, subject );
    }

    // The after reading under the names before; it is returned unchanged
    // when nothing was renamed or when the renamed keys would collide.
    //
    public IReadOnlyDictionary<DdmElementKey, DdmElement> InTheNamesBefore(
        IReadOnlyDictionary<DdmElementKey, DdmElement> after )
    {
        // The reading is returned unchanged when nothing was renamed or when the renamed keys
        // would collide.
        if ( _sheets.Count is 0 && _views.Count is 0 )
            return after;

        var canonical = after.Values.Select( Canonical ).ToList();
        // If two after elements would share one key under the old names, for example a new sheet
        // named like an old one, the whole reading is left unmapped, because ToDictionary would
        // throw on the duplicate.
        if ( !canonical.GroupBy( element => element.Key ).All( group => group.Count() is 1 ) )
            return after;

        return canonical.ToDictionary( element => element.Key );
    }

    private DdmElement Canonical( DdmElement element )
    {
        var key    = element.Key;
        // Views are looked up under the sheet's name before, matching how ViewNames stores them.
        var sheet  = Sheet( key.Sheet );
        var canon  = key.Kind switch
        {
            // A sheet's id is its name.
            DdmElementKind.Sheet     => key with { Id = Sheet( key.Id ) },
            // A dimension id is "@"-delimited; every part that names a
            // renamed owner is followed back.
            DdmElementKind.Dimension => key with
            {
                Sheet = sheet,
                Owner = Owner( sheet, key.Owner ),
                Id    = string.Join(
                            NameSeparator,
                            key.Id.Split( NameSeparator ).Select( part => Owner( sheet, part ) ) ),
            },
            _ when DdmFields.Census.Count.ContainsKey( key.Kind ) => key with
            {
                Sheet = sheet,
                Id    = Owner( sheet, key.Id ),
            },
            _ => key with { Sheet = sheet },
        };
        return element with
        {
            Key          = canon,
            OwnerView    = element.OwnerView is { } view ? Owner( sheet, view ) : null,
            ListOwner    = element.ListOwner is { } list ? Owner( sheet, list ) : null,
            ViewName     = View( sheet, element.ViewName ),
            BaseView     = View( sheet, element.BaseView ),
        };
    }

    // An owner name under the names before: a renamed view's name before,
    // otherwise the sheet's.
    //
    private string Owner( string sheet, string owner )
    {
        var view = View( sheet, owner );
        // An owner counts as a view when its lookup actually changed the name. Otherwise it is
        // treated as a possible sheet name, and an unknown name comes back unchanged.
        return view is not null && view != owner ? view : Sheet( owner );
    }

    public string? View( string sheet, string? view )
        => view is not null && _views.TryGetValue( (sheet, view), out var canonical ) ? canonical : view;

    // New sheet name -> old sheet name: a sheet only the after reading
    // holds is paired with the one sheet of the same index only the before
    // reading holds.
    //
    private static IReadOnlyDictionary<string, string> SheetNames(
        IReadOnlyDictionary<DdmElementKey, DdmElement> before,
        IReadOnlyDictionary<DdmElementKey, DdmElement> after )
    {
        // A sheet is paired only when exactly one disappeared sheet shares its index. For example,
        // if sheets A and B both vanish at index 2 and C appears there, C pairs with nothing.
        var gone = SheetsOnlyIn( before, after );
        return SheetsOnlyIn( after, before )
               .Select( sheet => (Sheet:  sheet,
                                 Before: gone.Where( old => old.SheetIndex == sheet.SheetIndex ).ToList()) )
               .Where( pair => pair.Before.Count is 1 )
               .ToDictionary( pair => pair.Sheet.Key.Id,
                              pair => pair.Before.Single().Key.Id,
                              StringComparer.Ordinal );
    }

    private static IReadOnlyList<DdmElement> SheetsOnlyIn(
        IReadOnlyDictionary<DdmElementKey, DdmElement> read,
        IReadOnlyDictionary<DdmElementKey, DdmElement> other )
        => read.Values.Where( element => element.Key.Kind is DdmElementKind.Sheet
                                          && element.SheetIndex is not null
                                          && !other.ContainsKey( element.Key ) )
                      .ToList();

    // A view's name before, by its sheet (under the name before) and its
    // current name: views are paired by id, and a pair whose name changed
    // is recorded.
    //
    private static IReadOnlyDictionary<(string Sheet, string View), string> ViewNames(
        IReadOnlyDictionary<string, DdmElement> was,
        IReadOnlyDictionary<string, DdmElement> now,
        IReadOnlyDictionary<string, string>     sheets )
    {
        var changed = new Dictionary<(string, string), string>();
        foreach ( var view in now.Values )
        {
            // A view id the before reading does not hold, or holds more than once, records no
            // rename.
            if ( !was.TryGetValue( view.Key.Id, out var before ) )
                continue;

            // Both names must be present and must differ; a view that lost or gained its name is
            // not taken for a rename.
            if ( view.ViewName is { } after && before.ViewName is { } previous && after != previous )
                changed[ (sheets.GetValueOrDefault( view.Key.Sheet, view.Key.Sheet ), after) ] = previous;
        }

        return changed;
    }

    // Views by id; an id carried by several views pairs with no rename.
    //
    private static IReadOnlyDictionary<string, DdmElement> ViewsById(
        IReadOnlyDictionary<DdmElementKey, DdmElement> read )
        => read.Values.Where( element => element.Key.Kind is DdmElementKind.View )
               .GroupBy( view => view.Key.Id, StringComparer.Ordinal )
               .Where( group => group.Count() is 1 )
               .ToDictionary( group => group.Key, group => group.Single(), StringComparer.Ordinal );
}
