using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// A surface finish: its symbol type, its lay symbol and its texts.
/// </summary>
public sealed record SurfaceFinish(
    swSFSymType_e Symbol, swSFLaySym_e Lay, IReadOnlyDictionary<swSurfaceFinishSymbolText_e, string> Texts);

/// <summary>
/// A surface finish symbol write, with the texts SolidWorks refused.
/// </summary>
public sealed record SurfaceFinishWrite(
    ISFSymbol Symbol, IReadOnlyList<swSurfaceFinishSymbolText_e> Refused);
