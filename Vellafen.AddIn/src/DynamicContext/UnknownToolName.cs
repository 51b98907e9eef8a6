namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The words of the unknown-tool answer: what was wrong with the call and what to do instead.
/// </summary>
internal static class UnknownToolName
{
    public const string Remedy =
        "Call only a tool listed in this turn's tool list, spelled exactly as listed; if no listed tool does the job, say so instead of guessing a name.";

    public static string Explain(string toolName) =>
        $"'{toolName}' is not a tool this add-in provides, so nothing was run and nothing was changed.";
}
