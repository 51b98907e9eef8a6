using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Planning;

// What was chosen for one sheet: the list type, why a list did not fit, and the zone it holds.
public sealed record PartsListOnSheet(string? Type, PartsListFit? Unfit, SheetFormatCatalog.Zone? Zone)
{
    /// <summary>
    /// Shared instance for a sheet that gets no list: no type, no fit reason and no reserved zone.
    /// </summary>
    public static readonly PartsListOnSheet NotWanted = new(null, null, null);
}
