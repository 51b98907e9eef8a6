using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Execution.Toolbox;

/// <summary>
/// Whether the drafting path may build a plan through the toolbox instead of the
/// per-action stage loop. Off by default.
/// </summary>
public static class DrawingsToolboxPolicy
{
    /// <summary>Set to a truthy value to draw from the toolbox program.</summary>
    public const string EnvVarName = "VELLAFEN_DRAWINGS_TOOLBOX";

    /// <summary>Why a plan did not run through the toolbox: the compiler produced no program.</summary>
    public const string NoProgramReason = "the drafting compiler produced no program for this plan, so the stage loop built the drawing instead";

    /// <summary>Why a plan did not run through the toolbox: it shows an exploded view.</summary>
    public const string NoExplodedViewReason = "the plan shows an exploded view, which the drafting compiler cannot draw, so the stage loop built the drawing instead";

    /// <summary>True when <see cref="EnvVarName"/> enables the toolbox.</summary>
    public static bool IsEnabled()
        => FeatureEngineEnvKeys.IsEnabled(EnvVarName, false);
}
