namespace Vellafen.Drawings.Execution.Toolbox.Query;

/// <summary>
/// How an agent names an entity: a name it chose, or the reason the entity has none.
/// </summary>
/// <remarks>An entity without a choosable name is without an identity.</remarks>
internal readonly record struct QueryHandle(string? Value, string? Unaddressable)
{
    /// <summary>
    /// Listed puts this between kind and handle, e.g. a handle named D1 of kind dim lists as dim:
    /// followed by its quoted name.
    /// </summary>
    private const string KindSeparator = ":";

    /// <summary>Names an entity by the name the agent chose; a blank or overlong name gives none.</summary>
    public static QueryHandle Named(string value, string reasonWhenAbsent) =>
        !string.IsNullOrWhiteSpace(value) && QueryText.FitsAsName(value)
            ? new(value, null)
            : None(string.IsNullOrWhiteSpace(value) ? reasonWhenAbsent : "long_name");

    /// <summary>An entity with no identity the agent may use — and no handle to substitute.</summary>
    public static QueryHandle None(string reason) => new(null, reason);

    /// <summary>The handle after the kind of what holds it — <c>dim:"D1"</c>, <c>note:"N1"</c> — or the kind and why it has no value.</summary>
    public string Listed(string kind) => $"{kind}{KindSeparator}{(Value is { } value ? QueryText.Quoted(value) : Unaddressable)}";

    /// <summary>A handle as context prints it, with no kind to name it by.</summary>
    public string Render() =>
        Value is { } value ? QueryText.Quoted(value) : $"- unaddressable={Unaddressable}";
}
