namespace Vellafen.FeatureEngine.Operations.SaveExport;

/// <summary>The file format a save or export writes.</summary>
public enum SaveExportFormat
{
    SaveActive,
    NativePart,
    NativeAssembly,
    Step,
    Iges,
    Stl,
    ThreeMf,
    ParasolidText,
    ParasolidBinary,
    Pdf,
    Dxf,
    Dwg,
}
