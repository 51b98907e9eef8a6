namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Result of parsing an agent response: the raw and cleaned text plus action metadata.
/// </summary>
public sealed class AgentResponseParseResult
{
    /// <summary>
    /// Parse sets this false; it is only set true elsewhere.
    /// </summary>
    public bool IsAction { get; set; }
    /// <summary>
    /// Defaults to true in Parse until a contract check says otherwise.
    /// </summary>
    public bool IsValidActionContract { get; set; }
    public string? ActionContractError { get; set; }
    public bool ProposedAgentHandoff { get; set; }
    public AgentActionTarget? ActionTarget { get; set; }
    public string? GeneratedVbaCode { get; set; }
    public string RawText { get; set; } = "";
    /// <summary>
    /// User-facing text. RawText keeps the trimmed input with all tags.
    /// </summary>
    public string CleanText { get; set; } = "";
}
