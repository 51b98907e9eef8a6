using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// The ops record for one drawing, kept beside it so that the drawing can be replayed from
/// the ops it holds.
/// </summary>
public sealed record ProgramOpsFile
{
    /// <summary>
    /// The suffix is part of every record path, so changing it leaves existing records unfound and
    /// Read reports them as absent.
    /// </summary>
    public const string Suffix = ".vellafen-program.json";

    /// <summary>
    /// Serialize, Write and Read share these options, so changing any of them changes the bytes the
    /// ops hash covers. Camel case and dropping nulls are part of those canonical bytes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true
    };

    /// <summary>
    /// Empty defaults mean fields missing from a stored file read back as empty strings or lists
    /// rather than null.
    /// </summary>
    public string OpsHash { get; init; } = "";
    public string DrawingPath { get; init; } = "";

    /// <summary>The part the drawing is on.</summary>
    public string ModelPath { get; init; } = "";

    public string WrittenUtc { get; init; } = "";

    public List<ProgramOp> Ops { get; init; } = new();
    public List<string> Rationale { get; init; } = new();

    /// <summary>The compiled program's marker records.</summary>
    public List<ProgramMarker> Markers { get; init; } = new();

    /// <summary>What reading the part for this record gave, when one was read.</summary>
    public ProgramModelRead ModelRead { get; init; }

    public static string PathFor(Journal.DrawingRecords records, string drawingPath) =>
        records.PathFor(drawingPath, Suffix);

    /// <summary>
    /// The canonical bytes of a program's ops, which is what the hash covers.
    /// </summary>
    public static string Serialize(IReadOnlyList<Contracts.Program.ProgramOp> ops) =>
        JsonSerializer.Serialize(ops, Json);

    /// <summary>
    /// The reason the file could not be written, or null when it was. A failure goes on the
    /// result as a note: the drawing stands, and read will say there is no record for it.
    /// </summary>
    public static string? Write(Journal.DrawingRecords records, ProgramOpsFile file)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(file);
        var path = PathFor(records, file.DrawingPath);
        try
        {
            // The records root may not exist yet, and creating a directory that already exists is
            // a no-op.
            Directory.CreateDirectory(records.Root);
            // Only I/O and permission failures are caught below; any other exception reaches the
            // caller.
            File.WriteAllText(path, JsonSerializer.Serialize(file, Json));
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return $"the program record could not be written to '{path}' ({e.GetType().Name}: {e.Message}), " +
                   "so this drawing cannot be replayed from its own ops";
        }
    }

    /// <summary>
    /// No reason alongside null means the drawing has no record.
    /// </summary>
    public static ProgramOpsRead Read(Journal.DrawingRecords records, string drawingPath)
    {
        var path = PathFor(records, drawingPath);
        // A missing file is the normal "no record" answer, kept apart from a failed read, which
        // carries a reason.
        if (!File.Exists(path)) return new ProgramOpsRead(null, null);
        try
        {
            var file = JsonSerializer.Deserialize<ProgramOpsFile>(File.ReadAllText(path), Json);
            // Deserialize gives null when the file holds the JSON literal null, which is why that
            // case gets its own reason.
            return file is null
                ? new ProgramOpsRead(null, $"the program record at '{path}' holds no document")
                : new ProgramOpsRead(file, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new ProgramOpsRead(
                null,
                $"the program record at '{path}' could not be read ({e.GetType().Name}: {e.Message})");
        }
    }
}

/// <summary>One op as it ran, with what came back and what it proved.</summary>
public sealed record ProgramOpRun(
    string OpId,
    string Tool,
    string Phase,
    bool Optional,
    ProgramOpState State,
    ToolReceipt? Receipt,
    IReadOnlyList<ExpectationVerdict> Checks,
    string Marker)
{
    public Contracts.DrawingEditRequest? Request { get; init; }

    /// <summary>
    /// The reference the op created against the document, or null.
    /// </summary>
    public string? Creates { get; init; }

    /// <summary>
    /// A receipt is present only once the op was sent to its tool.
    /// </summary>
    public bool Dispatched => Receipt is not null;
    public bool Delivered => State is ProgramOpState.Succeeded or ProgramOpState.Corrected;
    /// <summary>
    /// Corrected counts as delivered yet still blocks unless the op is optional. Only Succeeded
    /// clears a required op.
    /// </summary>
    public bool Blocking => State != ProgramOpState.Succeeded && !Optional;
}

/// <summary>
/// What held after one phase.
/// </summary>
public sealed record ProgramPhaseSnapshot(string Phase, ToolReceipt Receipt);

/// <summary>The whole of one group run, as execution keeps it.</summary>
public sealed record ProgramGroupRun(
    IReadOnlyList<ProgramOpRun> Runs,
    IReadOnlyList<ProgramPhaseSnapshot> Snapshots);
