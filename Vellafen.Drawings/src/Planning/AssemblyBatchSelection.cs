namespace Vellafen.Drawings.Planning;

/// <summary>
/// Defines which rows of a dynamic assembly BOM become drawing sheets in batch mode. Callers pass
/// part tokens (base filename, internal model name, full path, etc.), not bare sheet indexes: SolidWorks
/// sheet order is not the BOM order, and indexes shift when rows are skipped.
/// </summary>
public sealed record AssemblyBatchSelection(
    bool IncludeAssembly,
    IReadOnlyList<string> NamedPartTokens,
    /// <summary>
    /// True when the caller asked for manufactured parts only (COTS items carry no drawing), so
    /// batch sheets skip rows the enumeration left unresolved.
    /// </summary>
    bool ManufacturedPartsOnly = false,
    /// <summary>
    /// A safe ASCII rendering of the caller's manufactured-only cue, for the status line — the
    /// caller's cue word never appears verbatim in output.
    /// </summary>
    string? ManufacturedOnlyCue = null,
    /// <summary>
    /// False for an assembly-only package: the title sheet plans its full view set and no part sheet
    /// is added (<see cref="AssemblyBatchSelection.AssemblyOnly"/>).
    /// </summary>
    bool IncludeParts = true)
{
    /// <summary>
    /// The "every part" selection — <see cref="AssemblyOnly"/>' complement: every BOM row, and
    /// whether the assembly sheet leads. The engine's default.
    /// </summary>
    public static AssemblyBatchSelection AllParts(bool includeAssembly = true) =>
        new(includeAssembly, []);

    /// <summary>
    /// The assembly's own sheet, alone: one sheet set, the assembly's full view plan, no part sheets.
    /// </summary>
    public static AssemblyBatchSelection AssemblyOnly() =>
        new(IncludeAssembly: true, NamedPartTokens: [], IncludeParts: false);

    /// <summary>
    /// BOM <c>PART TYPE</c> filter (e.g. <c>Weldment</c>): every component whose type is in this
    /// list becomes a sheet, independent of the name tokens. Empty list disables the filter.
    /// </summary>
    public IReadOnlyList<string> PartTypes { get; init; } = [];

    /// <summary>
    /// BOM <c>REFERENCED</c> filter: includes components the assembly references but does not
    /// physically contain (a weldment's members) — NOT hardware, whose <c>PART TYPE</c> is
    /// <c>Commercial</c>.
    /// </summary>
    public bool ReferencedOnly { get; init; }

    /// <summary>
    /// Only name tokens and part types count as a part filter; ReferencedOnly and
    /// ManufacturedPartsOnly alone leave it false, so AllParts and AssemblyOnly report no filter.
    /// </summary>
    public bool HasPartFilter => NamedPartTokens.Count > 0 || PartTypes.Count > 0;
}
