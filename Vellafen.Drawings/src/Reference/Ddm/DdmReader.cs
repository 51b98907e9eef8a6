namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// Reads an open drawing into its document model (<see cref="Contracts.Ddm.DrawingDocumentModel"/>).
/// This part holds the reader's stamp and the rounding every recorded value goes through.
/// </summary>
public sealed partial class DdmReader
{
    /// <summary>Decimals every recorded number is rounded to (metres to the micrometre).</summary>
    private const int RecordedDecimals = 6;

    /// <summary>The generation this reader stamps: the newest of <see cref="DdmReaderGenerations.All"/>.</summary>
    public static string ReaderVersion { get; } = DdmReaderGenerations.All[DdmReaderGenerations.All.Count - 1].Version;

    /// <summary>A value as it is recorded.</summary>
    public static double Round(double value) => Math.Round(value, RecordedDecimals);

    /// <summary>Each value as it is recorded; null stays null.</summary>
    public static double[]? RoundAll(double[]? values) => values?.Select(Round).ToArray();

    /// <summary>Whether two values are the same once both are rounded as they are recorded.</summary>
    public static bool SameWhenRecorded(double a, double b) => Round(a) == Round(b);

    /// <summary>Null for a null, empty or blank text; the text otherwise.</summary>
    public static string? NullIfEmpty(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;

    /// <summary>
    /// The sheet box [minX, minY, maxX, maxY] of an extent given as two corners (x, y, z each);
    /// empty when the extent was not read.
    /// </summary>
    public static double[] ExtentBox(double[]? extent)
    {
        if (extent is not { Length: >= 6 })
        {
            return Array.Empty<double>();
        }

        return
        [
            Round(Math.Min(extent[0], extent[3])), Round(Math.Min(extent[1], extent[4])),
            Round(Math.Max(extent[0], extent[3])), Round(Math.Max(extent[1], extent[4])),
        ];
    }
}
