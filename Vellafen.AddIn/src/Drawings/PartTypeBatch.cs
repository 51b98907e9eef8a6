using Vellafen.AddIn.Core.Bridge;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The part types answered during one batch, one answer per type for the whole batch.
///
/// Naming the same part type again does not ask again: every waiting model of that type
/// takes the one answer. It ends when every model has been drawn or answered to; the
/// models of a skipped type are declined.
/// </summary>
internal sealed class PartTypeBatch
{
    /// <summary>
    /// Models not yet handed to the drawer, in queue order; TakeUntried removes them one at a time.
    /// </summary>
    private readonly List<BatchItem> _untried;
    private readonly List<WaitingType> _waiting = new();
    /// <summary>
    /// Types answered with "skip"; later models asking about one of these are declined at once
    /// instead of waiting.
    /// </summary>
    private readonly HashSet<string> _declinedTypes = new(StringComparer.Ordinal);

    public PartTypeBatch(IReadOnlyList<BatchItem> queue)
    {
        ArgumentNullException.ThrowIfNull(queue);
        if (queue.Count == 0)
            throw new ArgumentException("A batch needs at least one model to draw.", nameof(queue));
        // Two separate copies: Queue keeps the full batch while _untried is consumed, so taking
        // models never shortens Queue.
        Queue = queue.ToList();
        _untried = Queue.ToList();
        Outcome = new AssemblyBatchCoordinator.BatchOutcome(Queue);
    }

    public IReadOnlyList<BatchItem> Queue { get; }

    public int PlannedTotal => Outcome.PlannedTotal;

    public AssemblyBatchCoordinator.BatchOutcome Outcome { get; }

    /// <summary>
    /// Takes the answer to the question the previous call left and draws on until the
    /// next question appears or the models run out. Null once everything has settled
    /// or the run was stopped.
    /// </summary>
    public async Task<BatchQuestion?> ContinueAsync(string? answer, Func<BatchItem, CancellationToken, Task<BatchDraw>> draw, Action<LocalizedText>? onStep, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(draw);
        // Types asked during this call only; a new set each call, so a type answered earlier can
        // be asked again if a model raises it anew.
        var askedNow = new HashSet<string>(StringComparer.Ordinal);
        // The answered models are drawn before any untried model, so the answer settles the type
        // at the head before the queue moves on.
        foreach (var item in Answered(answer))
        {
            if (await AttemptAsync(item, askedNow, draw, onStep, ct).ConfigureAwait(false) == Attempted.Stopped)
                return null;
        }

        // A leading model still waiting takes priority over drawing further untried models.
        var leadQuestion = QuestionOfTheWaitingLead();
        if (leadQuestion != null)
            return leadQuestion;

        foreach (var item in TakeUntried())
        {
            switch (await AttemptAsync(item, askedNow, draw, onStep, ct).ConfigureAwait(false))
            {
                case Attempted.Stopped:
                    return null;
                // Only a leading model stops the walk at once; other models that ask keep waiting
                // while the queue is drawn on.
                case Attempted.Waits when item.Leads:
                    return QuestionOfTheWaitingLead();
            }
        }
        // With the queue empty, the waiting types are drawn again in order until one asks or all
        // settle.
        return await NextQuestionAsync(askedNow, draw, onStep, ct).ConfigureAwait(false);
    }

    // Taken one at a time, so the models not yet reached stay untried when a question
    // ends the call early.
    private IEnumerable<BatchItem> TakeUntried()
    {
        while (_untried.Count > 0)
        {
            var item = _untried[0];
            _untried.RemoveAt(0);
            yield return item;
        }
    }

    private IReadOnlyList<BatchItem> Answered(string? answer)
    {
        // An answer with nothing waiting, or a null answer, settles nothing.
        if (answer is null || _waiting.Count == 0)
            return Array.Empty<BatchItem>();
        var group = _waiting[0];
        var models = group.TakeModels();
        // Only the exact, case-sensitive "skip" declines; any other answer is passed on as the
        // models of the head type.
        if (!string.Equals(answer, "skip", StringComparison.Ordinal))
            return models;
        _declinedTypes.Add(group.PartType);
        Outcome.Declined.AddRange(models);
        return Array.Empty<BatchItem>();
    }

    private async Task<BatchQuestion?> NextQuestionAsync(ISet<string> askedNow, Func<BatchItem, CancellationToken, Task<BatchDraw>> draw, Action<LocalizedText>? onStep, CancellationToken ct)
    {
        while (true)
        {
            // Groups emptied by an answer or by drawing are dropped, so the head is always a type
            // with models left.
            _waiting.RemoveAll(group => group.Models.Count == 0);
            if (_waiting.Count == 0)
                return null;
            var head = _waiting[0];
            // The head type was already asked during this call, so its question is
            // returned instead of drawing its models again.
            if (askedNow.Contains(head.PartType))
                return head.Question();
            foreach (var item in head.TakeModels())
            {
                // Once a model of the head type has asked, the rest of its models wait
                // again, in the order they were named.
                if (askedNow.Contains(head.PartType))
                {
                    // Re-adding to the head's list keeps those models waiting without drawing them
                    // again in this call.
                    head.Models.Add(item);
                    continue;
                }
                if (await AttemptAsync(item, askedNow, draw, onStep, ct).ConfigureAwait(false) == Attempted.Stopped)
                    return null;
            }
        }
    }

    private async Task<Attempted> AttemptAsync(BatchItem item, ISet<string> askedNow, Func<BatchItem, CancellationToken, Task<BatchDraw>> draw, Action<LocalizedText>? onStep, CancellationToken ct)
    {
        // A null result means the run was stopped; failures come back as Done, so they settle like
        // drawn models.
        var drawn = await AssemblyBatchCoordinator.AttemptAsync(Outcome, item, PlannedTotal, draw, failed => new BatchDraw.Done(failed), onStep, ct).ConfigureAwait(false);
        switch (drawn)
        {
            case null:
                return Attempted.Stopped;
            case BatchDraw.Asks asked:
                askedNow.Add(asked.Ask.PartType);
                // The type is marked asked even when the model is declined, so the head check sees
                // that this type already asked.
                return Waits(item, asked.Ask) ? Attempted.Waits : Attempted.Settled;
            case BatchDraw.Done settled:
                Outcome.Items.Add(settled.Item);
                return Attempted.Settled;
            default:
                throw new InvalidOperationException($"a batch draw of {drawn.GetType().Name} is neither drawn nor asked");
        }
    }

    private bool Waits(BatchItem item, Vellafen.Drawings.Contracts.Standard.DrawingStandardAsk ask)
    {
        // A type the user skipped earlier is not asked again; its model is declined directly.
        if (_declinedTypes.Contains(ask.PartType))
        {
            Outcome.Declined.Add(item);
            return false;
        }
        var group = _waiting.Find(waiting => string.Equals(waiting.PartType, ask.PartType, StringComparison.Ordinal));
        if (group is null)
            _waiting.Add(group = new WaitingType(ask.PartType));
        group.Add(item, ask);
        return true;
    }

    // The type a leading model waits on is moved to the front and asked first.
    private BatchQuestion? QuestionOfTheWaitingLead()
    {
        var group = _waiting.Find(waiting => waiting.Models.Any(model => model.Leads));
        if (group is null)
            return null;
        // Moving the group to index 0 makes the next answer apply to it, since Answered always
        // takes _waiting[0].
        _waiting.Remove(group);
        _waiting.Insert(0, group);
        return group.Question();
    }

    private enum Attempted { Stopped, Settled, Waits }

    private sealed class WaitingType
    {
        public List<BatchItem> Models { get; } = new();

        public WaitingType(string partType)
        {
            PartType = partType;
        }

        public string PartType { get; }

        public Vellafen.Drawings.Contracts.Standard.DrawingStandardAsk? Latest { get; private set; }

        public void Add(BatchItem item, Vellafen.Drawings.Contracts.Standard.DrawingStandardAsk ask)
        {
            Models.Add(item);
            // The question is built from the most recent ask, so later asks of the same type
            // replace earlier ones.
            Latest = ask;
        }

        public IReadOnlyList<BatchItem> TakeModels()
        {
            // A copy is returned before clearing, so callers may add models back to Models while
            // walking the returned list.
            var models = Models.ToList();
            Models.Clear();
            return models;
        }

        public BatchQuestion Question()
        {
            var latest = Latest
                ?? throw new InvalidOperationException($"no model of {PartType} asked a question");
            return new BatchQuestion(
                latest.ForEveryModelOfItsType(Models.Select(model => Path.GetFileName(model.Path)).Distinct(StringComparer.OrdinalIgnoreCase).ToList()),
                Models[0].Path);
        }
    }
}
