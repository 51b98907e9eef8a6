using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.Shared;

namespace Vellafen.Drawings.Execution.Journal;

/// <summary>
/// What a drawing became, as this add-in's <c>.written</c> record names it.
/// </summary>
/// <remarks>
/// A generated drawing is one the add-in produced from a model, and the record keeps
/// that model beside it. An edit copy is a drawing a user opened and the assistant
/// developed; it carries no model.
/// </remarks>
internal sealed class Written
{
    private Written(WrittenAs writtenAs, string? model)
    {
        As = writtenAs;
        Model = model;
    }

    public WrittenAs As { get; }

    public string? Model { get; }

    /// <summary>A drawing the add-in developed from
    /// <paramref name="modelPath"/>.</summary>
    public static Written DrawingOf(string modelPath) => new(WrittenAs.GeneratedDrawing, modelPath);

    /// <summary>A drawing a user opened and the assistant developed.</summary>
    public static Written EditCopy { get; } = new(WrittenAs.EditCopy, null);
}

/// <summary>
/// The add-in's own record of what it saved each drawing as, kept beside the drawing
/// rather than in it.
/// </summary>
/// <remarks>
/// <para>
/// One small file per drawing, keyed by the drawing's path under the add-in's own
/// folder (<see cref="DrawingRecords"/>).
/// </para>
/// <para>
/// The record holds the sha256 of the bytes this tool left on disk, the utc instant,
/// the build version, what kind of write it was, and the model. A drawing still
/// carrying that hash is the one this tool wrote.
/// </para>
/// <para>
/// An unreadable record means no record, not an error.
/// </para>
/// </remarks>
internal static class DrawingWriteLedger
{
    private const string Suffix = ".written";

    /// <summary>
    /// Records <paramref name="written"/> as being what this tool saved <paramref name="drawingPath"/> as, at
    /// <paramref name="writtenUtc"/>, together with the hash of the file as it stands now.
    /// </summary>
    /// <returns>
    /// <c>null</c> when the record was written; otherwise what kept it from being written.
    /// </returns>
    internal static UnrecordedWrite? Record(DrawingRecords records, string drawingPath, Written written,
                                            DateTimeOffset writtenUtc, DrawingBuildVersion version)
    {
        var path = records.PathFor(drawingPath, Suffix);
        try
        {
            // The folder is created on the first write, so a fresh root needs no setup;
            // CreateDirectory does nothing when the folder exists.
            Directory.CreateDirectory(records.Root);
            // The hash is taken from the drawing as it is now, so this must be called after the
            // save has finished; a record taken earlier would never match.
            File.WriteAllText(path, JsonSerializer.Serialize(new Entry(
                Sha256Hex.OfFile(drawingPath), writtenUtc.UtcDateTime.ToString("O"),
                version.Value, written.As, written.Model)));
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new UnrecordedWrite(drawingPath, e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// What a drawing that was just saved in place is, read back from the ledger — or
    /// <c>null</c> when the ledger holds no generated drawing for it.
    /// </summary>
    /// <param name="records">The add-in's records of a drawing, keyed by its path.</param>
    /// <param name="drawingPath">The drawing that was saved.</param>
    /// <param name="writtenAs">What kind of write the caller made; an edit copy is answered
    /// as such without consulting the ledger.</param>
    internal static Written? SavedInPlace(DrawingRecords records, string drawingPath, WrittenAs writtenAs)
    {
        // An edit copy never carries a model, so the ledger is not read for it.
        if (writtenAs == WrittenAs.EditCopy)
            return Written.EditCopy;

        var record = Recorded(records, drawingPath);
        // A generated record that has lost its model yields null, the same as having no record.
        return record is { WrittenAs: WrittenAs.GeneratedDrawing, Model: { } model }
            ? Written.DrawingOf(model)
            : null;
    }

    /// <summary>
    /// A drawing this add-in generated, confirmed against the ledger and the file's
    /// current bytes — or <c>null</c> when the ledger does not prove that.
    /// </summary>
    /// <param name="records">The add-in's records of a drawing, keyed by its path.</param>
    /// <param name="drawingPath">A drawing the caller has found.</param>
    internal static ProvenDrawing? Proven(DrawingRecords records, string drawingPath)
    {
        // Both the hash match and the generated kind with a model are required; a file changed
        // after its write is not proven, even when its record says generated.
        if (AsItIsNow(records, drawingPath) is not ({ } record, var sha256) ||
            record is not { WrittenAs: WrittenAs.GeneratedDrawing, Model: { } model })
            return null;
        return new ProvenDrawing(drawingPath, sha256, model);
    }

    /// <summary>
    /// Whether the ledger's record for <paramref name="drawingPath"/> is of the edit-copy
    /// kind and still matches the file's bytes as they stand now.
    /// </summary>
    /// <remarks>
    /// <c>false</c> when there is no record, the record is not the edit-copy kind, or the
    /// hash disagrees.
    /// </remarks>
    internal static bool IsAnEditCopy(DrawingRecords records, string drawingPath)
        => AsItIsNow(records, drawingPath) is ({ WrittenAs: WrittenAs.EditCopy }, _);

    /// <summary>
    /// The ledger's record for <paramref name="drawingPath"/> and the hash of the file's
    /// bytes now, together — or <c>null</c> when there is no record, or the file no longer
    /// carries the bytes the record names.
    /// </summary>
    private static (Entry Record, string Sha256)? AsItIsNow(DrawingRecords records, string drawingPath)
    {
        try
        {
            // A drawing that is missing is treated as having no record, so its hash is never
            // taken.
            if (!File.Exists(drawingPath) || Recorded(records, drawingPath) is not { } record)
                return null;
            var sha256 = Sha256Hex.OfFile(drawingPath);
            // Hex is compared ignoring case, so records whose hashes differ only in letter case
            // still match.
            return string.Equals(record.Sha256, sha256, StringComparison.OrdinalIgnoreCase) ? (record, sha256) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The ledger's record of <paramref name="drawingPath"/>, or null — an absent, locked
    /// or unreadable record is no record, and each caller decides what no record means.
    /// </summary>
    private static Entry? Recorded(DrawingRecords records, string drawingPath)
    {
        try
        {
            var path = records.PathFor(drawingPath, Suffix);
            // A record whose JSON is the literal null also deserializes to null, which is the same
            // as no record.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Entry>(File.ReadAllText(path))
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                  or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// One ledger record: the hash of what this tool saved, when, under which build
    /// version, what kind of write it was, and the model it was built from.
    /// </summary>
    private sealed record Entry(string Sha256, string WrittenUtc, string Version,
                                [property: JsonConverter(typeof(JsonStringEnumConverter))] WrittenAs? WrittenAs, string? Model);
}
