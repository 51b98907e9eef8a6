namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Where a tool call stands; the pane reads the lowercased member name.</summary>
public enum ToolCallStage
{
    Proposed,
    Queued,
    Running,
    Succeeded,
    Failed,
    Blocked,
    Skipped,
    Rejected = Blocked,
    Stale = Skipped,
}
