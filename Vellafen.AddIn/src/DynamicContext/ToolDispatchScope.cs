using System.Threading;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The dispatch pass's ambient state — one object instead of an argument per value
/// at every nested call site: step, phase, session, loop context, read-only switch,
/// activity feed and cancellation token.
/// </summary>
internal readonly record struct ToolDispatchScope(
    int Step, AgentPhase Phase,
    AgentSession Session,
    LoopExecutionContext Ctx, bool ReadOnlyMode, AgentActivityFeed Feed,
    CancellationToken CancellationToken)
{
    // The prefix every log line and exception from this pass carries.
    internal string Say(string message) => $"[Agent] Step {Step} ({Phase}): {message}";

    /// <summary>
    /// Read on each access, so it turns true as soon as cancellation is requested mid-pass.
    /// </summary>
    internal bool Stopped => CancellationToken.IsCancellationRequested;

    /// <summary>The refusal for editing a protected active document.</summary>
    internal string ProtectedPathRefusal() =>
        ProtectedPathGuard.RefusalForActiveDocument();
}
