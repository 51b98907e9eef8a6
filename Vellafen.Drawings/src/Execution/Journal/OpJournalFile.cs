using System.Text.Json;
using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Execution.Journal;

/// <summary>The file's outcome at attach time: the file (null when the run starts fresh) and, when the file exists but could not be read, the operator's startup notice.</summary>
/// <param name="File">The file as written (null when the drawing has no readable journal: none there, or an unreadable file set aside).</param>
/// <param name="Notice">The operator's startup notice, or null for a clean read.</param>
public sealed record OpJournalRead(OpJournalFile? File, string? Notice);

/// <summary>
/// The operation journal's on-disk form - one file per drawing under the drawing records, written after every entry.
/// </summary>
public sealed record OpJournalFile
{
    /// <summary>Appended to the drawing path for the journal file.</summary>
    public const string Suffix = ".vellafen-ops.json";

    /// <summary>The appended fragment for a journal <see cref="OpJournalFile.Read"/> set aside as unreadable.</summary>
    public const string SetAsideSuffix = ".unreadable";

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    /// <summary>The run that started the journal.</summary>
    public string RunId { get; init; } = "";

    /// <summary>The drawing this journal records, as the agent's tool request named it.</summary>
    public string DrawingPath { get; init; } = "";

    /// <summary>The UTC clock reading the file was started at, to the second.</summary>
    public string StartedUtc { get; init; } = "";

    /// <summary>The machine that wrote the file (<see cref="System.Environment.MachineName"/>).</summary>
    public string Host { get; init; } = "";

    /// <summary>The journal entries, in seq order.</summary>
    public List<OpJournalEntry> Entries { get; init; } = [];

    /// <summary>The last seq in the file, or zero for an empty file - the next append's <c>seq</c> is this plus one.</summary>
    public int LastSeq => Entries.Count == 0 ? 0 : Entries[^1].Seq;

    /// <summary>Where a journal for <paramref name="drawingPath"/> lives under <paramref name="records"/>.</summary>
    public static string PathFor(DrawingRecords records, string drawingPath) => records.PathFor(drawingPath, Suffix);

    /// <summary>Where a journal for <paramref name="drawingPath"/> goes when <see cref="OpJournalFile.Read"/> finds it unreadable: next to its own file, with <see cref="SetAsideSuffix"/>, so the run starts fresh without losing the damaged file to inspection.</summary>
    public static string SetAsidePathFor(DrawingRecords records, string drawingPath) => PathFor(records, drawingPath) + SetAsideSuffix;

    /// <summary>Read the drawing's journal as it stands now - no file at all reads as "started fresh, no findings"; an unreadable file is set aside and named in the notice rather than nulled silently, so a run never appends to a file it did not read.</summary>
    public static OpJournalRead Read(DrawingRecords records, string drawingPath)
    {
        var path = PathFor(records, drawingPath);
        if (!File.Exists(path)) return new(null, null);
        try
        {
            return new(Parse(File.ReadAllText(path)), null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            // Unreadable (corrupt, stray JSON, empty, denied): set it aside - the drawing gets a
            // fresh journal, and the damaged one survives for inspection.
            var aside = SetAsidePathFor(records, drawingPath);
            var moveFailure = TryMove(path, aside);
            var notice =
                "the operation journal at '" + path + "' could not be read (" + ex.GetType().Name + ": " + ex.Message + "); " +
                (moveFailure is null
                    ? "it was set aside as '" + aside + "' and this run starts a new one"
                    : "it could not be set aside either (" + moveFailure + "), so this run starts a new journal in memory");
            return new(null, notice);
        }
    }

    /// <summary>Delete the drawing's journal if there is one. A failure is named, not thrown; null when the journal is gone.</summary>
    public static string? Delete(DrawingRecords records, string drawingPath)
    {
        var path = PathFor(records, drawingPath);
        if (Directory.Exists(path))
            return "the operation journal path '" + path + "' is a directory, so no journal could be deleted there";
        try
        {
            if (File.Exists(path))
                File.Delete(path);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "the operation journal at '" + path + "' could not be deleted (" + ex.GetType().Name + ": " + ex.Message + ")";
        }
    }

    /// <summary>Move the file to <paramref name="target"/>, replacing any stale one. The failure is named, not thrown: a run that cannot set the file aside still gets to start.</summary>
    private static string? TryMove(string path, string target)
    {
        try
        {
            File.Move(path, target, true);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ex.GetType().Name + ": " + ex.Message;
        }
    }

    /// <summary>Parse a journal's file content - the inverse of <see cref="ToJson"/>, with case-insensitive property names so a hand-edited file survives a casing change.</summary>
    /// <exception cref="JsonException">The content is not valid JSON or does not match the shape.</exception>
    /// <exception cref="InvalidDataException">The JSON held no document (<c>null</c>).</exception>
    public static OpJournalFile Parse(string json) =>
        JsonSerializer.Deserialize<OpJournalFile>(json, Json) ??
        throw new InvalidDataException("the operation journal holds no document");

    /// <summary>Serialize to the on-disk shape: camel-case properties, indented, null members omitted.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);
}
