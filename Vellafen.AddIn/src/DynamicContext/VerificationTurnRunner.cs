using System.Threading;
using System.Threading.Tasks;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The public door of the report-only re-verification turn: hands the caller's arguments to the
/// runner's verification loop, which runs it as its own conversation turn on the session.
/// </summary>
internal static class VerificationTurnRunner
{
    internal static Task<AgentOutcome> RunAsync(
        BedrockToolAgentRunner runner,
        VerificationRunInput input,
        AgentSession session,
        IAgentActivitySink? progress,
        string? docType,
        CancellationToken cancellationToken,
        TurnExecutionPolicy? turnPolicy)
        => runner.RunVerificationAsync(input, turnPolicy, cancellationToken, session, docType!, progress);
}
