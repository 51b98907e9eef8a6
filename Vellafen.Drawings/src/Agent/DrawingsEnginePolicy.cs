namespace Vellafen.Drawings.Agent;

/// <summary>
///     Which engine answers a drawing-domain chat turn, chosen by the environment variable
///     <c>VELLAFEN_DRAWINGS_ENGINE</c>: route selection by default, another engine when
///     explicitly named.
/// </summary>
public static class DrawingsEnginePolicy
{
    /// <summary>
    /// Read by Current on every call, so changing the variable takes effect without a restart.
    /// </summary>
    public const string EnvVarName = "VELLAFEN_DRAWINGS_ENGINE";

    /// <summary>Route selection: the default, and what an unset or unrecognisable variable keeps.</summary>
    public const DrawingsEngine Default = DrawingsEngine.Route;

    /// <summary>
    /// Built from every enum member's name, so adding an engine makes its name parseable with no
    /// other change; case is ignored.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, DrawingsEngine> Tokens =
        Enum.GetValues<DrawingsEngine>().ToDictionary(engine => engine.ToString(), StringComparer.OrdinalIgnoreCase);

    /// <summary>The engine a token names, the default for anything that names none.</summary>
    public static DrawingsEngine Parse(string? value) =>
        Tokens.TryGetValue(value?.Trim() ?? "", out var engine) ? engine : Default;

    /// <summary>The engine selected in this process, read from <see cref="EnvVarName"/>.</summary>
    public static DrawingsEngine Current() =>
        Parse(Environment.GetEnvironmentVariable(EnvVarName));
}
