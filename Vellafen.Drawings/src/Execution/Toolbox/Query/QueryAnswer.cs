namespace Vellafen.Drawings.Execution.Toolbox.Query;

/// <summary>
/// What the agent is given back: lines of model, or a named refusal.
/// </summary>
public sealed record QueryAnswer(string? Text, string? Code, string? Fault)
{
    /// <summary>The answer's text, or the refusal as its code and fault.</summary>
    public string Message => Text ?? $"{Code}: {Fault}";

    internal static QueryAnswer Of(string text) => new(text, null, null);

    internal static QueryAnswer Refused(string code, string fault) => new(null, code, fault);
}
