
namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// A macro the model emitted as a complete VBA block in its text instead of calling the macro tool,
/// captured for the turn together with its target.
/// </summary>
public sealed class MacroEmitCapture
{
    /// <summary>
    /// Named after the macro tool that the model skipped by writing the VBA inline.
    /// </summary>
    public const string ToolName = "emit_solidworks_macro";

    /// <summary>
    /// Both members are required, but Target may still be null when the emission names no target.
    /// </summary>
    public required string Vba { get; init; }
    public required AgentActionTarget? Target { get; init; }
}
