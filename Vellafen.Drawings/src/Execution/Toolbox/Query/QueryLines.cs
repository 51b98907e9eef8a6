using System.Text;

namespace Vellafen.Drawings.Execution.Toolbox.Query;

/// <summary>One answer line and the kind of element it speaks about.</summary>
internal readonly record struct QueryItem(string Kind, string Line);

/// <summary>
/// A query answer line with the addressability invariant enforced in one place: the
/// constructor takes the sentence's subject in its one permitted form — a stable handle
/// (<c>view="Front"</c>) — or an explicitly refused one. A hand-built prefix let
/// unresolved subjects like <c>note=? view="Front"</c> through, and handle text
/// could itself be weakened by interpolation.
/// </summary>
internal sealed class QueryLine
{
    private const char Space = ' ';
    private const char Assign = '=';

    private readonly StringBuilder _text;

    /// <summary>
    /// The kind is the line's first word; handle and keys follow, each after one space.
    /// </summary>
    public QueryLine(string kind) => _text = new StringBuilder(kind);

    public QueryLine(string kind, QueryHandle handle)
        : this(kind)
    {
        _text.Append(Space).Append(handle.Render());
    }

    public QueryLine With(string key, string value)
    {
        // Key and value are appended raw; a value holding a space or '=' reads as another pair, so
        // callers quote names first.
        _text.Append(Space).Append(key).Append(Assign).Append(value);
        return this;
    }

    public QueryLine When(bool present, string key, string value) => present ? With(key, value) : this;

    public QueryLine Optional(string key, string? value) => value is null ? this : With(key, value);

    public QueryItem As(string kind) => new(kind, _text.ToString());
}
