using System.Globalization;
using Vellafen.Drawings.Contracts.Ddm;
using System.Text;

namespace Vellafen.Drawings.Reference.Ddm;

/// <summary>
/// The on-disk naming of reference records and the record's JSON.
///
/// A record and its assets share a name stem; renderings and sheet formats are
/// named by the 1-based sheet index in document order — <c>.reference.json</c>,
/// <c>.sheet{n}.{dpi}dpi.png</c>, <c>.sheet{n}.slddrt</c>.
/// </summary>
public static class ReferenceRecordFiles
{
    /// <summary>
    /// The record suffix is shared by the writer and IsRecordFileName, so both always agree.
    /// </summary>
    private const string RecordSuffix = ".reference";
    private const string SheetToken = ".sheet";

    /// <summary>
    /// The file name of the record for the drawing named by <paramref name="stem"/>.
    /// </summary>
    public static string RecordFileName(string stem) => Safe(stem) + RecordSuffix + ".json";

    /// <summary>
    /// The file name of the rendering of the 1-based <paramref name="sheetIndex"/> at
    /// <paramref name="dpi"/>.
    /// </summary>
    public static string RenderFileName(string stem, int sheetIndex, int dpi) =>
        $"{Safe(stem)}{SheetToken}{sheetIndex.ToString(CultureInfo.InvariantCulture)}.{dpi.ToString(CultureInfo.InvariantCulture)}dpi.png";

    /// <summary>
    /// The file name of the saved sheet format of the 1-based <paramref name="sheetIndex"/>.
    /// </summary>
    public static string SheetFormatFileName(string stem, int sheetIndex) =>
        Safe(stem) + SheetToken + sheetIndex.ToString(CultureInfo.InvariantCulture) + ".slddrt";

    /// <summary>
    /// Whether a file name is a reference record, matched by its suffix, case aside.
    /// </summary>
    public static bool IsRecordFileName(string? fileName) =>
        !string.IsNullOrWhiteSpace(fileName)
        && fileName.EndsWith(RecordSuffix + ".json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The record's JSON.
    /// </summary>
    public static string Serialize(ReferenceRecord record) => ReferenceRecordJson.Serialize(record);

    /// <summary>
    /// The inverse of Serialize.
    /// </summary>
    public static ReferenceRecord Deserialize(string json) => ReferenceRecordJson.Deserialize(json);

    private static string Safe(string stem)
    {
        var builder = new StringBuilder(stem.Length);
        // Any character outside letters, digits, space, hyphen, dot and underscore becomes an
        // underscore; for example, "A/B:1" becomes "A_B_1".
        foreach (var ch in stem)
            builder.Append(char.IsLetterOrDigit(ch) || ch is ' ' or '-' or '.' or '_' ? ch : '_');
        // Trimming can leave nothing, as with an all-space stem.
        var safe = builder.ToString().Trim();
        // An empty result falls back to a fixed name, so the file names never begin with a bare
        // suffix.
        return safe.Length == 0 ? "reference" : safe;
    }
}
