namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>One sheet saved as a PNG: where it went, its pixel size, resolution and file size.</summary>
public sealed record DdmRenderedSheet(string Sheet, string Path, int WidthPx, int HeightPx, int Dpi, long Bytes);
