namespace Vellafen.Drawings.Execution.Toolbox.Verification;

using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference.Ddm;

// Which read family lists a kind of drawing member under an owner.
//
internal static class ListReads
{
    /// <summary>
    /// Notes, dimensions and tables each have their own family; any other kind counted by the
    /// census falls under the owner's general family, and any remaining kind is listed by no family
    /// and yields null.
    /// </summary>
    public static string? Of( DdmElementKind kind, string owner )
        => kind switch
           {
               DdmElementKind.Note      => DdmReadSubjects.Notes( owner ),
               DdmElementKind.Dimension => DdmReadSubjects.Dimensions( owner ),
               DdmElementKind.Table     => DdmReadSubjects.Tables( owner ),
               _ => DdmFields.Census.Count.ContainsKey( kind )
                        ? DdmReadSubjects.Families( owner )
                        : null,
           };

    // The read subjects an owner is listed under now, each paired with the
    // one it was listed under by its name before, for every kind of member
    // a read family lists.
    //
    public static IEnumerable<(string Now, string Was)> Renamed( string now, string was )
        => Enum.GetValues<DdmElementKind>().SelectMany<DdmElementKind, (string Now, string Was)>( kind =>
               Of( kind, now ) is { } read && Of( kind, was ) is { } wasRead
                   ? [ (read, wasRead) ]
                   : [ ] )
               .Distinct();
}
