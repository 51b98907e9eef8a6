using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>
/// Read-only evidence bundle judges receive.
/// </summary>
internal sealed record RequestContext(
    DrawingEditRequest Request,
    StatementSheet Sheet,
    ToolReceipt Receipt,
    DdmElement? Target);
