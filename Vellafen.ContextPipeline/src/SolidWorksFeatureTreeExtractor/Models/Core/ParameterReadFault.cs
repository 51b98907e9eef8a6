namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;

/// <summary>
/// One member read's failure, recorded against the node or payload that was
/// being read.
/// </summary>
public sealed record ParameterReadFault(string Scope, string Error)
{
    /// <summary>
    /// The single spelling of the scope names — owner, then member.
    /// </summary>
    public static string ScopeOf(string owner, string member) => owner + "." + member;

    // Error text is kept short; not every exception type carries a message
    // worth reading on its own.
    private const int MaxErrorLength = 240;

    /// <summary>
    /// One exception, summarized — type, then its sanitized message when there
    /// is one.
    /// </summary>
    public static ParameterReadFault From(string scope, Exception error) =>
        new(scope, Summarize(error));

    private static string Summarize(Exception error)
    {
        // CR/LF would cut the quoted line.
        string detail = error.Message.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // An empty message leaves just the type name, with no trailing colon.
        string summary = detail.Length == 0 ? error.GetType().Name : error.GetType().Name + ": " + detail;
        // Longer text is cut to the first 240 characters, so a 300-character summary keeps 240.
        return summary.Length <= MaxErrorLength ? summary : summary[..MaxErrorLength];
    }
}
