/*
 * Turns a group's per-statement read-backs, plus the changes no statement explained, into one
 * verdict and its text. Of converts each unexplained DdmChange into a CollateralChange through
 * CollateralOf and takes the read gaps from the GroupReads. Render then writes the statement
 * descriptions, one collateral line and, only when the reads were not equally complete, a gap
 * note, joined by "\n".
 */
namespace Vellafen.Drawings.Execution.Toolbox.Verification;

using System.Linq;

// The headline of a group whole: what each of the group's statements read
// back, in the order they ran, followed by the changes no statement
// explains, and the gap note, present only while what the group read
// cannot be diffed in full.
//
public sealed record GroupReadBackVerdict
{
    internal GroupReadBackVerdict( IReadOnlyList<StatementReadBack> statements,
                                   IReadOnlyList<CollateralChange>  collateral,
                                   ReadGaps                         gaps )
    {
        Statements = statements;
        Collateral = collateral;
        Gaps       = gaps;
    }

    public IReadOnlyList<StatementReadBack> Statements { get; }
    public IReadOnlyList<CollateralChange>  Collateral { get; }
    internal ReadGaps                       Gaps       { get; }

    /// <summary>
    /// Unexplained changes keep their input order, so collateral is listed in the order the diff
    /// produced it.
    /// </summary>
    internal static GroupReadBackVerdict Of( IReadOnlyList<StatementReadBack> statements,
                                              IReadOnlyList<DdmChange>         unexplained,
                                              GroupReads                       reads )
        => new(
            statements,
            unexplained.Select( CollateralOf ).ToList(),
            reads.Gaps );

    /// <summary>
    /// When a change has no Alteration, Field, Before and After all stay null.
    /// </summary>
    private static CollateralChange CollateralOf( DdmChange change )
        => new( change.Key.Kind, change.Key.Id, change.Kind, change.Describe() )
        {
            Field  = change.Alteration?.Field.Name,
            Before = change.Alteration?.Before.Show(),
            After  = change.Alteration?.After.Show(),
        };

    public bool EquallyComplete => Gaps.EquallyComplete;

    /// <summary>
    /// The collateral line is always written, even when empty, so a render has at least one line.
    /// </summary>
    public string Render()
        => string.Join( LineBreak, Statements
                                    .Select( statement => statement.Describe() )
                                    .Append( CollateralLine() )
                                    .Concat( EquallyComplete
                                                 ? []
                                                 : [ Gaps.Describe( GroupReads.Moment ) ] ) );

    /// <summary>
    /// When there is collateral, the (kind, text) pairs and the "change(s)" label go to
    /// DocumentModelDiff.Bounded, which builds the listed text.
    /// </summary>
    private string CollateralLine()
        => Collateral.Count is 0
               ? "nothing else changed"
               : "also changed: " + DocumentModelDiff.Bounded(
                        Collateral.Select( change => (change.Kind.ToString(), change.Text) ).ToList(),
                        MoreChanges );

    private const string LineBreak   = "\n";
    private const string MoreChanges = "change(s)";
}
