using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>A statement that ran: the op, the sheet it ran on, the request it carried and the receipt it got back.</summary>
public sealed record ExecutedStatement(
    string Id,
    string Op,
    StatementSheet Sheet,
    DrawingEditRequest Request,
    ToolReceipt Receipt)
{
    /// <summary>The element the statement targeted.</summary>
    public DdmElementKey Target { get; init; }
}
