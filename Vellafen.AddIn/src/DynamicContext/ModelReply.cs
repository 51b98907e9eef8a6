namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// What counts as a turn that produced nothing. Stripped narration is still a turn that produced
/// something (the user got to read it), and verified geometry outlives the reply that changed it.
/// </summary>
internal static class ModelReply
{
    /// <summary>
    /// All three must hold: blank text, no action, and no verified receipt in the run.
    /// </summary>
    internal static bool SaidNothing(string text, AgentResponseParseResult parsed, LoopExecutionContext ctx)
        => string.IsNullOrWhiteSpace(text)
           && !parsed.IsAction
           && !BuildControlLoop.HasVerifiedReceipt(ctx);
}
