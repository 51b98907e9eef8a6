using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution.Toolbox;

namespace Vellafen.Drawings.Execution.Journal;

/// <summary>
/// The operation journal of one drawing: an append-only record of every edit-shaped action a run
/// performed on it. The file is written, never prompted for, and lives under the drawing records root.
/// </summary>
public sealed class OpJournal
{
    /// <summary>Log a read-only, adopted drawing snapshot under this tool name.</summary>
    public const string SnapshotTool = "snapshot";

    /// <summary>Log a control-mode call under this tool name.</summary>
    public const string ControlMode = "control";

    /// <summary>The suffix of the temp sibling a write goes to first before it is renamed over the journal, so a crash leaves the journal whole.</summary>
    private const string TempSuffix = ".tmp";

    /// <summary>Journal entries keep the UTC clock reading, to the second, in ISO form.</summary>
    private const string UtcFormat = "yyyy-MM-ddTHH:mm:ssZ";

    /// <summary>The drawing's journal as held in memory - what a read reports, and what an append extends.</summary>
    private readonly OpJournalFile _file;

    /// <summary>The operator's notice from the read that opened this journal (an unreadable file set aside), joined to the first entry the run appends; null when the read was clean, or once taken.</summary>
    private string? _notice;

    /// <summary>Where the file goes: the records root and the journal's path. Null for an in-memory journal, which never writes.</summary>
    private readonly RecordTarget? _target;

    /// <summary>Guards the in-memory file across concurrent appends and reads.</summary>
    private readonly object gate = new();

    private OpJournal(RecordTarget? target, OpJournalFile file, string? notice)
    {
        _target = target;
        _file = file;
        _notice = notice;
    }

    private static OpJournalFile Fresh(string drawingPath, string runId, DateTimeOffset now) => new()
    {
        RunId = runId,
        DrawingPath = drawingPath,
        StartedUtc = Stamp(now),
        Host = Environment.MachineName,
    };

    /// <summary>The journal's file path; null for an in-memory journal.</summary>
    public string? Path => _target?.Path;

    /// <summary>The run id the file records.</summary>
    public string RunId => _file.RunId;

    /// <summary>The drawing the file records, as the agent's request named it.</summary>
    public string DrawingPath => _file.DrawingPath;

    /// <summary>The last seq in the journal, or zero when it holds no entries.</summary>
    public int LastSeq { get { lock (gate) return _file.LastSeq; } }

    /// <summary>A copy of the journal's entries, in seq order, including those appended in this session.</summary>
    public IReadOnlyList<OpJournalEntry> Entries { get { lock (gate) return _file.Entries.ToList(); } }

    /// <summary>
    /// Open the drawing's journal for a run to append: the file as it stands now, held in memory and
    /// appended to. An unreadable file is set aside for inspection and the journal starts fresh - the
    /// notice is carried in the warnings of the first appended entry.
    /// </summary>
    public static OpJournal Open(DrawingRecords records, string drawingPath, string runId, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(records);
        Validate(drawingPath, runId);
        var read = OpJournalFile.Read(records, drawingPath);
        return new OpJournal(new RecordTarget(records.Root, OpJournalFile.PathFor(records, drawingPath)), read.File ?? Fresh(drawingPath, runId, now), read.Notice);
    }

    /// <summary>
    /// A journal with no file - entries accumulate in memory and nothing is written.
    /// </summary>
    public static OpJournal InMemory(string drawingPath, string runId, DateTimeOffset now)
    {
        Validate(drawingPath, runId);
        return new OpJournal(null, Fresh(drawingPath, runId, now), null);
    }

    private static void Validate(string drawingPath, string runId)
    {
        if (string.IsNullOrWhiteSpace(drawingPath))
            throw new ArgumentException("an operation journal records the edits to one drawing, so it needs the drawing path", nameof(drawingPath));
        if (string.IsNullOrWhiteSpace(runId))
            throw new ArgumentException("an operation journal names the run it records", nameof(runId));
    }

    /// <summary>
    /// Append one receipt-shaped entry (request digest, status, identifier deltas, warnings, elapsed time) and write it out when the journal is file-backed.
    /// </summary>
    public OpJournalWrite Record(DrawingEditRequest request, ToolReceipt receipt, DateTimeOffset now) => Append(new OpJournalEntry
    {
        Utc = Stamp(now),
        Tool = request.Tool,
        Mode = request.Mode,
        ArgsHash = RequestHash.Of(request),
        Status = receipt.Status.ToString(),
        Message = receipt.Message,
        Created = receipt.Created.ToList(),
        Changed = receipt.Changed.ToList(),
        Warnings = receipt.Warnings.ToList(),
        ElapsedMs = receipt.ElapsedMs,
    });

    /// <summary>
    /// Append the startup snapshot's entry, under the <see cref="SnapshotTool"/> name in <see cref="ControlMode"/>.
    /// </summary>
    public OpJournalWrite Mark(ToolReceipt snapshot, DateTimeOffset now) => Append(new OpJournalEntry
    {
        Utc = Stamp(now),
        Tool = SnapshotTool,
        Mode = ControlMode,
        Status = snapshot.Status.ToString(),
        Message = snapshot.Message,
        Created = snapshot.Created.ToList(),
        Warnings = snapshot.Warnings.ToList(),
        ElapsedMs = snapshot.ElapsedMs,
        // A successful snapshot records its first created id.
        Snapshot = snapshot.Status == ToolStatus.Ok ? snapshot.Created.FirstOrDefault() : null,
    });

    private OpJournalWrite Append(OpJournalEntry entry)
    {
        lock (gate)
        {
            // The one-time open notice leads the FIRST entry's warnings, so a reader of the journal
            // sees the file's history without asking. Every later entry carries none.
            var savedNotice = _notice;
            _notice = null;
            var stamped = entry with
            {
                Seq = _file.LastSeq + 1,
                Warnings = savedNotice is null ? entry.Warnings : entry.Warnings.Append(savedNotice).ToList(),
            };
            _file.Entries.Add(stamped);
            return new OpJournalWrite(stamped, Write(stamped.Seq), savedNotice);
        }
    }

    /// <summary>
    /// Write the whole in-memory file to a temp sibling and rename it over the journal; nothing for an in-memory journal. A failure is named, not thrown: the returned text says the entry is held in memory only.
    /// </summary>
    private string? Write(int seq)
    {
        if (_target is not { } target) return null;
        var temp = target.Path + TempSuffix;
        try
        {
            Directory.CreateDirectory(target.Root);
            File.WriteAllText(temp, _file.ToJson());
            File.Move(temp, target.Path, true);
            return null;
        }
        catch (Exception ex)
        {
            try
            {
                File.Delete(temp);
            }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
            }
            return "the operation journal could not be written to '" + target.Path + "' (" + ex.GetType().Name + ": " + ex.Message + "); " +
                   "seq " + seq.ToString() + " is held in memory only until the next write succeeds";
        }
    }

    private static string Stamp(DateTimeOffset now) => now.UtcDateTime.ToString(UtcFormat, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Where a file-backed journal writes: the records root it creates and the journal's path.</summary>
    private sealed record RecordTarget(string Root, string Path);
}
