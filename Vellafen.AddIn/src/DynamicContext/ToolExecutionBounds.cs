namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The longest a single tool call may hold its thread, per tool.
///
/// Tools that write one file per body get a longer ceiling than the 300 s default,
/// because on a model with many bodies their normal runtime is measured in minutes.
/// </summary>
internal static class ToolExecutionBounds
{
    internal static readonly TimeSpan Default = TimeSpan.FromSeconds(300);

    /// <summary>The tools whose measured runtime exceeds the default by contract.</summary>
    internal static IReadOnlyCollection<string> ToolsAllowedLongerThanDefault => WritesAFilePerBody.Keys;

    /// <summary>
    /// A null or unlisted name gets the 300 s default; the lookup ignores case, so "Save_Or_Export"
    /// gets 15 minutes.
    /// </summary>
    internal static TimeSpan For(string? toolName) =>
        toolName != null && WritesAFilePerBody.TryGetValue(toolName, out var ceiling) ? ceiling : Default;

    /// <summary>
    /// A tool listed here is also reported by ToolsAllowedLongerThanDefault, since that property
    /// reads these keys.
    /// </summary>
    private static readonly Dictionary<string, TimeSpan> WritesAFilePerBody = new(StringComparer.OrdinalIgnoreCase)
    {
        ["save_bodies_to_parts"] = TimeSpan.FromMinutes(30),
        ["save_or_export"] = TimeSpan.FromMinutes(15),
    };
}
