using SolidWorks.Interop.sldworks;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Everything a tool is permitted to reach: the drawing document, the live sheet geometry, the declared
/// keep-out zones, the selection record, the undo ledger, and the project's conventions.
/// </summary>
public sealed record ToolContext(
    ISldWorks SwApp,
    IModelDoc2 Doc,
    IDrawingDoc Drawing,
    string DrawingPath,
    double SheetWidthM,
    double SheetHeightM,
    IReadOnlyList<KeepOutZone> KeepOuts)
{
    /// <summary>
    /// One selection record per context, created with it and never replaced, since it has no init.
    /// </summary>
    internal EntitySelectionRecord Selection { get; } = new();

    /// <summary>
    /// The ledger is settable at construction so several contexts can share one undo history.
    /// </summary>
    internal AgentDrawingUndo UndoLedger { get; init; } = new();

    public EditConventions Conventions { get; init; } = EditConventions.None;
}

/// <summary>
/// Stable string identities for drawing elements. Each handle is namespaced by the kind of element it
/// names.
/// </summary>
public static class ToolHandles
{
    /// <summary>The handle of the sheet an edit should apply to.</summary>
    public const string ActiveSheet = "sheet:active";

    /// <summary>
    /// Every prefix ends in a colon, so no prefix starts another and a handle parses as at most one
    /// kind.
    /// </summary>
    private const string ViewPrefix = "view:";
    private const string NotePrefix = "note:";
    private const string DimensionPrefix = "dimension:";
    private const string SymbolPrefix = "symbol:";
    private const string TablePrefix = "table:";

    /// <summary>
    /// The separator between a kind and a name inside a <c>table:</c> handle.
    /// </summary>
    private const char KindSeparator = '#';

    /// <summary>The handle for a view by name.</summary>
    public static string View(string name) => ViewPrefix + name;

    /// <summary>The view name a handle refers to, or <c>null</c> when it is not a view handle.</summary>
    public static string? ViewName(string handle) =>
        handle.StartsWith(ViewPrefix, StringComparison.Ordinal) && handle.Length > ViewPrefix.Length
            ? handle[ViewPrefix.Length..]
            : null;

    /// <summary>The handle for a note by name.</summary>
    public static string Note(string name) => NotePrefix + name;

    /// <summary>The note name a handle refers to, or <c>null</c> when it is not a note handle.</summary>
    public static string? NoteName(string handle) =>
        handle.StartsWith(NotePrefix, StringComparison.Ordinal) && handle.Length > NotePrefix.Length
            ? handle[NotePrefix.Length..]
            : null;

    /// <summary>
    /// The handle for a dimension by its id.
    /// </summary>
    public static string Dimension(string id) => DimensionPrefix + id;

    /// <summary>The ID a handle refers to, or <c>null</c> when it is not a dimension handle.</summary>
    public static string? DimensionId(string handle) =>
        handle.StartsWith(DimensionPrefix, StringComparison.Ordinal) && handle.Length > DimensionPrefix.Length
            ? handle[DimensionPrefix.Length..]
            : null;

    /// <summary>The handle for a symbol by name.</summary>
    public static string Symbol(string name) => SymbolPrefix + name;

    /// <summary>The symbol name a handle refers to, or <c>null</c> when it is not a symbol handle.</summary>
    public static string? SymbolName(string handle) =>
        handle.StartsWith(SymbolPrefix, StringComparison.Ordinal) && handle.Length > SymbolPrefix.Length
            ? handle[SymbolPrefix.Length..]
            : null;

    /// <summary>The handle for a sheet table, qualified by kind so a revision block and a BOM that share a name do not collide.</summary>
    public static string Table(string kind, string name) => $"{TablePrefix}{kind}{KindSeparator}{name}";

    /// <summary>
    /// The table name a handle refers to when it is a table of the given kind, or <c>null</c>. A handle
    /// whose kind differs is NOT ours, even when the rest of it matches — that is exactly the collision
    /// the qualification exists to prevent.
    /// </summary>
    public static string? TableName(string handle, string kind)
    {
        // Unlike the other handles, table handles match case-insensitively, so "TABLE:bom#A"
        // resolves for kind "bom", matching the case-insensitive name lookup in table placement.
        var qualified = TablePrefix + kind + KindSeparator;
        return handle.StartsWith(qualified, StringComparison.OrdinalIgnoreCase) && handle.Length > qualified.Length
            ? handle[qualified.Length..]
            : null;
    }
}
