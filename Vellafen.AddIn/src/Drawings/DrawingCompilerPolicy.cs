namespace Vellafen.AddIn.Core.Drawings;

using Vellafen.AddIn.Utils;
using Vellafen.Shared;

/// <summary>Whether the drawing compiler replaces the DDM round-trip, as one switch rather than one per operation.</summary>
internal static class DrawingCompilerPolicy
{
    /// <summary>Off by default.</summary>
    public const bool DefaultEnabled = false;

    /// <summary>Read on every call, so turning it on and off needs no restart.</summary>
    public static bool Enabled(Func<string, string?>? getEnv = null)
    {
        // A supplied reader replaces the environment entirely, so a caller can fix the switch
        // without touching process state.
        var readEnv = getEnv ?? ReadEnv;
        return EnvFlags.ParseBool(readEnv("VELLAFEN_DRAWINGS_COMPILER"), DefaultEnabled);
    }

    private static string? ReadEnv(string key)
    {
        var value = EnvLoader.GetEnv(key);
        // Blank values count as unset, so an empty variable falls back to the default instead of
        // reaching the parser.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
