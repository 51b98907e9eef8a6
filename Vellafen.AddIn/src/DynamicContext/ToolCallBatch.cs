using System.Collections;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// One round's tool calls, in block order, each with its own state.
/// </summary>
internal sealed class ToolCallBatch: IReadOnlyList<ToolCallState> {
    /// <summary>
    /// Indexed by call position; the array is never resized, so an index handed out at construction
    /// stays valid for the batch's life.
    /// </summary>
    private readonly ToolCallState[] _calls;

    private ToolCallBatch(ToolCallState[] calls) => _calls = calls;

    /// <summary>
    /// A batch of one call per block, in block order.
    /// </summary>
    internal static ToolCallBatch For(IReadOnlyList<ModelToolCall> blocks) {
        var calls = new ToolCallState[blocks.Count];

        for (var index = 0; index < calls.Length; index++) {
            calls[index] = ToolCallState.ForBlock(index, blocks[index]);
        }

        return new ToolCallBatch(calls);
    }

    /// <summary>
    /// A batch built from the dispatch-ordered names and inputs, one call per index below
    /// <paramref name="count"/>.
    /// </summary>
    internal static ToolCallBatch ForDispatchOrder(
        IReadOnlyList<string> names,
        IReadOnlyList<IReadOnlyDictionary<string, object>> inputs,
        int count
    ) {
        var calls = new ToolCallState[count];

        // Reads only the first count entries, so both lists must hold at least that many or the
        // indexer throws.
        for (var index = 0; index < count; index++) {
            calls[index] = ToolCallState.ForDispatchOrder(index, names[index], inputs[index]);
        }

        return new ToolCallBatch(calls);
    }

    public int Count => _calls.Length;

    public ToolCallState this[int index] => _calls[index];

    public IEnumerator<ToolCallState> GetEnumerator() => ((IEnumerable<ToolCallState>) _calls).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _calls.GetEnumerator();

    /// <summary>
    /// The number of calls whose tool can change the model.
    /// </summary>
    internal int MutatingCallCount => _calls.Count(call => AgentToolRegistry.IsModelMutating(call.Name));

    /// <summary>
    /// Settles every call from <paramref name="from"/> on that has no result yet as skipped,
    /// with the given result and skip code.
    /// </summary>
    internal void FillUnresolvedFrom(int from, string resultJson, string skipCode) {
        // A call that already has a result is left as it is, so running this twice, or after some
        // calls settled, never overwrites an outcome.
        for (var index = from; index < _calls.Length; index++) {
            if (!_calls[index].HasResult) {
                // Stamped before settling so the skipped call still carries an end instant the
                // pane can show.
                _calls[index].StampInstant();
                _calls[index].Settle(resultJson, ToolCallStage.Skipped, new ToolFailure(skipCode));
            }
        }
    }
}
