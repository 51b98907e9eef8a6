using System.Threading.Channels;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Chat;

/// <summary>
///     One chat write that could not be delivered when it was first attempted, with everything needed to send it
///     again unchanged.
/// </summary>
public sealed class PendingChatWrite
{
    /// <summary>
    ///     Stable per-write id, used to remove exactly this write from the queue.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string ChatId { get; set; } = "";
    public string Role { get; set; } = "";
    public string Text { get; set; } = "";
    public List<ChatAttachment>? Attachments { get; set; }
    public string? TraceId { get; set; }
    public bool? Verified { get; set; }

    /// <summary>
    ///     Extra run data sent with the write, replayed unchanged.
    /// </summary>
    public JObject? Run { get; set; }
    public int Attempts { get; set; }

    /// <summary>
    ///     The signed-in user's sub when the write was first queued. Only writes without an owner or owned by the
    ///     current user are counted and drained.
    /// </summary>
    public string? OwnerSub { get; set; }
}

/// <summary>
///     Journaled queue of chat writes that could not be delivered. Writes are kept in a file and replayed per chat, in
///     order, with increasing waits; a write is dropped and counted as failed when it is rejected or has used up its
///     attempts.
/// </summary>
public sealed class ChatOutbox : IDisposable
{
    /// <summary>
    ///     Total attempts per entry before it is dropped as failed.
    /// </summary>
    private const int MaxAttempts = 8;

    private readonly object _gate = new();
    private readonly List<PendingChatWrite> _queue = [];
    private readonly HashSet<string> _draining = new(StringComparer.Ordinal);
    private readonly Func<PendingChatWrite, CancellationToken, Task<ChatWriteOutcome>> _send;
    private readonly Func<string?> _signedInSub;
    private readonly string _path;
    private readonly CancellationTokenSource _shutdown = new();
    private int _failed;

    private const string JournalFileName = "pending-chat-writes.json";

    /// <summary>
    ///     Fired (possibly from a worker thread) whenever the outbox state changes, with the pending count.
    /// </summary>
    public event Action<ChatWriteState, int>? StateChanged;

    /// <summary>
    ///     The journal file in the per-user cache directory.
    /// </summary>
    public static string DefaultPath() => CacheFileIo.VellafenCacheDir(JournalFileName);

    /// <summary>Number of queued writes that belong to the signed-in user.</summary>
    public int PendingCount
    {
        get
        {
            lock (_gate)
            {
                // The owner is compared against the current sub on each call, so the count changes
                // when the user signs in or out.
                return _queue.Count(BelongsToTheSignedInUser);
            }
        }
    }

    /// <summary>Whether any write has been dropped as failed since the last <see cref="ClearFailures"/>.</summary>
    public bool HasFailures => Volatile.Read(ref _failed) > 0;

    /// <summary>
    ///     Loads any journal a previous launch left and starts draining the signed-in user's chats.
    ///     <paramref name="signedInSub" /> returns the signed-in user's sub, or null when signed out.
    /// </summary>
    public ChatOutbox(
        Func<PendingChatWrite, CancellationToken, Task<ChatWriteOutcome>> send,
        string? path = null,
        Func<string?>? signedInSub = null)
    {
        _send = send ?? throw new ArgumentNullException(nameof(send));
        _signedInSub = signedInSub ?? (() => null);
        _path = path ?? DefaultPath();
        lock (_gate)
        {
            // Journal entries with a blank chat id are dropped by Load, so every loaded write has
            // a drain key.
            _queue.AddRange(Load(_path));
        }

        foreach (var chatId in PendingChatIds()) StartDrain(chatId);
    }

    /// <summary>True for a write without an owner or owned by the signed-in user.</summary>
    private bool BelongsToTheSignedInUser(PendingChatWrite write)
        => write.OwnerSub == null || string.Equals(write.OwnerSub, _signedInSub(), StringComparison.Ordinal);

    /// <summary>Deliverable by the drain worker for <paramref name="chatId"/>, now: its chat and this user's ownership.</summary>
    private bool Deliverable(PendingChatWrite write, string chatId)
        => string.Equals(write.ChatId, chatId, StringComparison.Ordinal) && BelongsToTheSignedInUser(write);

    private List<string> PendingChatIds()
    {
        lock (_gate)
        {
            return _queue.Where(BelongsToTheSignedInUser).Select(w => w.ChatId).Distinct(StringComparer.Ordinal).ToList();
        }
    }

    public void Submit(PendingChatWrite write)
    {
        // An empty chatId would key a drain nothing ever reads and file an entry nothing can replay.
        if (write == null || string.IsNullOrWhiteSpace(write.ChatId))
            return;

        // A write that already carries an owner keeps it.
        if (write.OwnerSub == null)
            write.OwnerSub = _signedInSub();

        lock (_gate)
        {
            _queue.Add(write);
            Save();
        }

        Publish();
        StartDrain(write.ChatId);
    }

    /// <summary>
    ///     Test seam: wait until no write of the signed-in user is pending, or the timeout passes.
    /// </summary>
    public async Task<bool> WaitForDrainAsync(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (PendingCount == 0)
                return true;

            await Task.Delay(50).ConfigureAwait(false);
        }

        return PendingCount == 0;
    }

    /// <summary>
    ///     Start draining every pending chat of the signed-in user, e.g. after signing in.
    /// </summary>
    public void ResumeForTheSignedInUser()
    {
        foreach (var chatId in PendingChatIds()) StartDrain(chatId);
    }

    private void StartDrain(string chatId)
    {
        lock (_gate)
        {
            // Only one drain per chat runs at a time; a second request while one is active is a
            // no-op.
            if (!_draining.Add(chatId))
                return;
        }

        _ = Task.Run(() => DrainAsync(chatId));
    }

    /// <summary>
    ///     Replay this chat's queue in order until it is empty or the outbox shuts down.
    ///     One worker per chat serializes that chat's writes while letting other chats proceed independently.
    /// </summary>
    private async Task DrainAsync(string chatId)
    {
        try
        {
            while (!_shutdown.IsCancellationRequested)
            {
                PendingChatWrite? next;
                lock (_gate)
                {
                    // Takes the oldest deliverable write for this chat; it stays in the queue
                    // until removed, so a crash mid-send replays it.
                    next = _queue.FirstOrDefault(w => Deliverable(w, chatId));
                }

                if (next == null)
                    return;

                ChatWriteOutcome outcome;
                try
                {
                    // Reentrancy: the lock is not held across the send, so Submit can add writes
                    // meanwhile.
                    outcome = await _send(next, _shutdown.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_shutdown.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception e)
                {
                    Logger.Warn($"[ChatOutbox] send threw: {e.Message}");

                    // A send that throws counts as a retryable failure and uses up an attempt.
                    outcome = ChatWriteOutcome.Retry;
                }

                if (outcome == ChatWriteOutcome.Delivered || outcome == ChatWriteOutcome.NotRetained)
                {
                    Remove(next, failed: false);
                    continue;
                }

                if (outcome == ChatWriteOutcome.Rejected)
                {
                    Logger.Warn($"[ChatOutbox] rejected write for chat {chatId}; dropping");
                    Remove(next, failed: true);
                    continue;
                }

                // Attempts is mutated outside the lock on a queued object; it reaches the journal
                // only through the Save below.
                next.Attempts++;
                // With MaxAttempts 8, a write gets 7 waits (1s, 3s, 10s, 30s, 2m, 5m, 10m) before
                // the eighth failure drops it.
                if (next.Attempts >= MaxAttempts)
                {
                    Logger.Warn($"[ChatOutbox] giving up on a write for chat {chatId} after {next.Attempts} attempts");

                    Remove(next, failed: true);
                    continue;
                }

                lock (_gate)
                {
                    Save();
                }

                // Attempts is at least 1 here, so the index starts at 0 and is capped at the last
                // entry.
                var wait = Backoff[Math.Min(next.Attempts - 1, Backoff.Length - 1)];
                try
                {
                    await Task.Delay(wait, _shutdown.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Shutdown during a wait leaves the write in the journal for the next launch.
                    return;
                }
            }
        }
        finally
        {
            lock (_gate)
            {
                // The chat is released before rechecking the queue, so a restart through
                // StartDrain can register again.
                _draining.Remove(chatId);
            }

            // A write may have been submitted for this chat between the empty check and the release above; let that
            // write have a drain again.
            bool more;
            lock (_gate)
            {
                more = _queue.Any(w => Deliverable(w, chatId));
            }

            // After shutdown, leftover writes stay queued for the next launch instead of starting
            // a new worker.
            if (more && !_shutdown.IsCancellationRequested)
                StartDrain(chatId);
        }
    }

    private void Remove(PendingChatWrite write, bool failed)
    {
        lock (_gate)
        {
            // Removed by Id, not by reference, so only this exact write goes even if another has
            // equal fields.
            _queue.RemoveAll(w => string.Equals(w.Id, write.Id, StringComparison.Ordinal));
            Save();
        }

        if (failed)
            Interlocked.Increment(ref _failed);

        Publish();
    }

    private void Publish()
    {
        var count = PendingCount;
        // Failed takes precedence over Pending until ClearFailures resets the counter.
        var state = HasFailures ? ChatWriteState.Failed : count > 0 ? ChatWriteState.Pending : ChatWriteState.Settled;
        try
        {
            // Runs on whichever thread changed state, often a drain worker; listeners must marshal
            // to the UI themselves.
            StateChanged?.Invoke(state, count);
        }
        catch (Exception e)
        {
            Logger.Warn($"[ChatOutbox] state listener threw: {e.Message}");
        }
    }

    public void ClearFailures()
    {
        Interlocked.Exchange(ref _failed, 0);
        Publish();
    }

    /// <summary>Write-temp-then-rename, so a crash mid-write can never leave a journal the next launch cannot read.</summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(_queue, Formatting.None));
            // File.Replace needs an existing destination; on the first save the temp file is moved
            // into place.
            if (File.Exists(_path))
                File.Replace(tmp, _path, null);
            else
                File.Move(tmp, _path);
        }
        catch (Exception e)
        {
            Logger.Warn($"[ChatOutbox] journal write failed: {e.Message}");
        }
    }

    private static List<PendingChatWrite> Load(string path)
    {
        try
        {
            return !File.Exists(path)
                ? []
                : JsonConvert.DeserializeObject<List<PendingChatWrite>>(File.ReadAllText(path))?
                    .Where(w => w != null && !string.IsNullOrWhiteSpace(w.ChatId)).ToList() ?? [];
        }
        catch (Exception e)
        {
            Logger.Warn($"[ChatOutbox] journal read failed: {e.Message}");

            return [];
        }
    }

    /// <summary>Wait before each replay attempt; the last value repeats.</summary>
    private static readonly TimeSpan[] Backoff =
    [
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(3),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(2),
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(10)
    ];

    /// <summary>Cancels and releases the shutdown source; the journal is left as it is for the next launch.</summary>
    public void Dispose()
    {
        try { _shutdown.Cancel(); } catch { }
        // Cancel comes first so running drains observe shutdown before the source is released.
        try { _shutdown.Dispose(); } catch { }
    }
}
