using System;
using Vellafen.Shared;

namespace Vellafen.AddIn.Utils;

/// <summary>
/// Vellafen treats technical development output and release-visible CAD output as different contracts. Development
/// keeps generated macro/X_T artifacts for diagnosis.
/// </summary>
public static class VellafenRuntimeMode
{
    /// <summary>
    /// Any one of these four variables turns development mode on.
    /// </summary>
    public static bool IsDevelopment =>
        EnvFlags.IsTruthy(Environment.GetEnvironmentVariable("VELLAFEN_DEV_MODE"))
        || EnvFlags.IsTruthy(Environment.GetEnvironmentVariable("VELLAFEN_KEEP_MACROS"))
        || string.Equals(Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT"), "Development", StringComparison.OrdinalIgnoreCase)
        || string.Equals(Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT"), "Development", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// IsDevelopment already checks VELLAFEN_KEEP_MACROS, so the second test here adds nothing.
    /// </summary>
    public static bool KeepMacroArtifacts => IsDevelopment || EnvFlags.IsTruthy(Environment.GetEnvironmentVariable("VELLAFEN_KEEP_MACROS"));

    public static bool DebugLogsEnabled => IsDevelopment || EnvFlags.IsTruthy(Environment.GetEnvironmentVariable("VELLAFEN_DEBUG_LOGS"));
}
