namespace Vellafen.Drawings.Execution.Toolbox.Query;

using Vellafen.Drawings.Contracts.Ddm;

/* The kind a result item wears, as one constant each rather than a string every emitter types. */
public static class QueryItemKinds
{
    /// <summary>
    /// These strings appear verbatim in output lines, so renaming one changes what readers of the
    /// records match on.
    /// </summary>
    public const string Document = "document";
    public const string Sheet = "sheet";
    public const string Field = "field";
    public const string View = "view";

    /* A free-standing note; a note with a leader is `leader_note` and a balloon is `balloon`. */
    public const string Note = "note";

    /// <summary>The kind an annotation reads as, from the facts it carries: a balloon, a note with a leader, or a plain note.</summary>
    public static string Of(DdmNote note) => note.IsBalloon is true ? Balloon : Reference.Ddm.DdmNotes.IsLeadered(note) ? LeaderNote : Note;
    /// <summary>
    /// A balloon is tested first, so a balloon with a leader still reads as a balloon.
    /// </summary>
    public const string LeaderNote = "leader_note";

    public const string Balloon = "balloon";
    public const string Weld = "weld";
    public const string Dimension = "dim";
    public const string Table = "table";
    public const string Row = "row";

    /// <summary>
    /// Only constants are kept here; a rule line's kind comes from its rule type, not from Rule.
    /// </summary>
    public const string Finding = "finding";
    public const string Rule = "rule";
}
