using System.Diagnostics;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Usage;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Concepts;

/// <summary>
/// The boundary of one model read: one small model turn that fills the single argument
/// slot of the named tool, so the reply is a structured value rather than free text.
/// </summary>
internal sealed record BoundedRead(
    string ToolName,
    string ToolDescription,
    string Instructions,
    object Schema);

internal static class BoundedModelRead
{
    private static readonly HopBudget ReadingBudget = HopPolicy.For(ModelHop.RequestIntent);

    /// <summary>
    /// Reads proposed values for a bounded request, with a hedged second attempt.
    ///
    /// The first attempt runs immediately. The backup is started only when the first attempt
    /// has not returned a usable answer by the time the second attempt is due, and the turn
    /// settles on whichever attempt returns a usable answer first. When no attempt produces
    /// a usable value, the last failure is returned.
    /// </summary>
    public static async Task<BoundedReadAnswer> CallAsync(
        IModelTurnClient client,
        string modelId,
        BoundedRead read,
        string message,
        CancellationToken ct)
    {
        using var hop = UsageRequestContext.EnterModelHop(ModelHop.RequestIntent);

        // Linked to the caller's token, so a disconnect still propagates. The deadline opens
        // with the first attempt.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers both attempts. A late backup gets only the time left over, not a
        // fresh budget.
        deadline.CancelAfter(RequestReadBudget.Deadline);
        var clock = Stopwatch.StartNew();
        // Both attempts share one stopwatch, so the elapsed time a backup reports is counted from
        // the first attempt's start, not from its own.
        var attempts = new List<Task<BoundedReadAnswer>> { AttemptAsync(client, modelId, read, message, clock, ct, deadline.Token) };
        // WhenAny never throws here. If the deadline cancels the delay, the wait simply ends, and
        // the deadline then reaches the attempts through their token.
        await Task.WhenAny(attempts[0], Task.Delay(RequestReadBudget.SecondAttemptAfter, deadline.Token)).ConfigureAwait(false);
        // Only the caller's token is checked, so a caller disconnect surfaces as cancellation
        // rather than as a failed answer.
        ct.ThrowIfCancellationRequested();

        // A read that settled before the backup was due is the healthy steady state. A failed
        // first attempt is no settled verdict, so the backup is still paged in on the spot.
        if (attempts[0].IsCompleted && (await attempts[0].ConfigureAwait(false)).Failure == null)
            return Settle(deadline, await attempts[0].ConfigureAwait(false));

        // Both attempts send an identical request, so whichever settles first gives an
        // interchangeable answer.
        attempts.Add(AttemptAsync(client, modelId, read, message, clock, ct, deadline.Token));
        var first = await NextAsync(attempts).ConfigureAwait(false);
        // Each failure drops its attempt from the list, so the loop stops after at most two
        // passes. If both attempts fail, the one that completed last is returned.
        while (first.Failure != null && attempts.Count > 0)
            first = await NextAsync(attempts).ConfigureAwait(false);
        return first.Failure == null ? Settle(deadline, first) : first;
    }

    private static async Task<BoundedReadAnswer> NextAsync(List<Task<BoundedReadAnswer>> attempts)
    {
        var settled = await Task.WhenAny(attempts).ConfigureAwait(false);
        // A settled task is removed so the next WhenAny waits only on attempts still running and
        // never returns the same failure twice.
        attempts.Remove(settled);
        return await settled.ConfigureAwait(false);
    }

    /// <summary>
    /// Cancels the deadline so an abandoned attempt stops waiting, and returns the answer.
    /// </summary>
    private static BoundedReadAnswer Settle(CancellationTokenSource deadline, BoundedReadAnswer answer)
    {
        deadline.Cancel();
        return answer;
    }

    private static async Task<BoundedReadAnswer> AttemptAsync(
        IModelTurnClient client,
        string modelId,
        BoundedRead read,
        string message,
        Stopwatch clock,
        CancellationToken ct,
        CancellationToken deadline)
    {
        try
        {
            var response = await client.CompleteTurnAsync(RequestFor(modelId, read, message), deadline).ConfigureAwait(false);
            var tool = response.Message?.Parts
                .Select(part => part.ToolCall)
                .FirstOrDefault(tool => string.Equals(tool?.Name, read.ToolName, StringComparison.Ordinal));

            // A reply that never calls the named tool counts as a failure and keeps the stop
            // reason. That lets a backup still replace it.
            return tool is null
                ? new BoundedReadAnswer(null, $"no verdict (stop={response.StopReason})", clock.ElapsedMilliseconds)
                : new BoundedReadAnswer(tool.ArgumentsJson, null, clock.ElapsedMilliseconds);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return new BoundedReadAnswer(null, $"{exception.GetType().Name}: {exception.Message}", clock.ElapsedMilliseconds);
        }
    }

    private static ModelTurnRequest RequestFor(string modelId, BoundedRead read, string message)
    {
        var strategy = new PromptCachingStrategy(modelId);
        var tools = strategy.BuildToolConfig([new ModelToolSpec { Name = read.ToolName, Description = read.ToolDescription, Schema = ModelJson.ObjectFrom(read.Schema) }]);

        // Forcing the response tool keeps the turn to a single call: the reading is one
        // value, not a tool loop.
        tools.Choice = ModelToolChoice.Of(read.ToolName);

        return new ModelTurnRequest
        {
            ModelId = modelId,
            System = strategy.BuildSystemBlocks(read.Instructions, string.Empty),
            Messages = [ModelMessage.OfUserText(message)],
            Tools = tools,
            Inference = new ModelInference
            {
                MaxTokens = ReadingBudget.OutputTokensOr(8192),
                Temperature = ReadingBudget.Temperature
            }
        };
    }
}
