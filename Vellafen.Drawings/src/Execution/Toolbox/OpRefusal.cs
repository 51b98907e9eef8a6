namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>A statement refused before it ran: which one, its op, the code and why, and the op's signature.</summary>
public sealed record OpRefusal(string Statement, string Op, string Code, string Message, string Signature)
{
    /// <summary>One line for the model: the statement, its code and reason, and how the op is written.</summary>
    public string Describe() => $"{Statement} {Op} refused ({Code}): {Message}. Write it as {Signature}";
}
