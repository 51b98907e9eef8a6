using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// <b>WHAT A MODEL FILE HAS LOOKED LIKE</b>: its bytes and the moment SolidWorks last wrote it. Two halves
/// of the thread's own bookkeeping rest on this exact pair: "an earlier reply says you are looking at this
/// file" and "this pass opened one file of the one part". Any drift names a different
/// file and any absence names the file a save has taken away, so no record of the two can be reused.
///
/// <para>
/// Module time is deliberately not part of the file. SolidWorks writes the package on save and leaves it
/// alone on open (its BLOCK paragraph five), both proven in
/// units/Vellafen.Drawings.Tests/ModelFileStateTests.cs, so a load writes nothing for this state to record,
/// and a replica opened from the file is its own copy with its own module clock (EV-MODELTIME).
/// </para>
/// </summary>
public sealed record ModelFileState
{
    /// <summary>The path this state describes. Every other half is unknowable when this is absent.</summary>
    [JsonPropertyName("path")]
    public string Path { get; init; } = "";

    /// <summary>The writing's length, or null when the file is absent.</summary>
    [JsonPropertyName("bytes")]
    public long? Bytes { get; init; }

    /// <summary>When SolidWorks last wrote it, or null when the file is absent.</summary>
    [JsonPropertyName("writtenUtc")]
    public DateTime? WrittenUtc { get; init; }

    /// <summary>
    /// True when the file at <see cref="Path"/> still stands as recorded. A path that cannot be read at all
    /// answers the same as an absent one: nothing recorded against it is current either way.
    /// </summary>
    [JsonIgnore]
    public bool IsCurrent => Equals(Of(Path));

    /// <summary>The file at <paramref name="path"/> as it stands right now.</summary>
    public static ModelFileState Of(string path)
    {
        // A blank path yields an all-empty state; two blank states compare equal, so IsCurrent is
        // true for them.
        if (string.IsNullOrWhiteSpace(path))
        {
            return new ModelFileState();
        }
        // The file may vanish or be locked between calls; an unreadable file is recorded like a
        // missing one rather than failing the caller.
        try
        {
            // Length and LastWriteTimeUtc are both taken from this one FileInfo, so they describe
            // the same moment.
            var file = new FileInfo(path);
            return file.Exists
                ? new ModelFileState { Path = path, Bytes = file.Length, WrittenUtc = file.LastWriteTimeUtc }
                : new ModelFileState { Path = path };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Path is kept even when unreadable, so the state still names which file it is about
            // while Bytes and WrittenUtc stay null.
            return new ModelFileState { Path = path };
        }
    }
}
