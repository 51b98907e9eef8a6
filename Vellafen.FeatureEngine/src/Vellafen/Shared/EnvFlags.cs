namespace Vellafen.Shared;

/// <summary>Parsing for the environment variables and UI params that turn behaviors on</summary>
/// <remarks>
/// Each of those accepts "1", "true", "yes" and "on", and "0", "false", "no" and "off" for the
/// opposite. An unrecognised value falls back to the documented behavior rather than guessing.
/// </remarks>
public static class EnvFlags
{
    /// <summary>True for "1"/"true"/"on"/"yes" and false for "0"/"false"/"off"/"no"</summary>
    /// <remarks>
    /// Anything else - null, empty, "2", "enabled" - returns false with IsFalsy also false,
    /// so neither the enabling meaning nor the disabling one applies.
    /// </remarks>
    public static bool IsTruthy(string raw) => Interpret(raw) is true;

    /// <summary>True only for an explicit "0"/"false"/"off"/"no" - never for a blank one</summary>
    public static bool IsFalsy(string raw) => Interpret(raw) is false;

    /// <summary>The value a recognised spelling says, or the default for anything else</summary>
    /// <remarks>
    /// An unset, misspelled or unrecognised value keeps the default rather than being read as
    /// either answer.
    /// </remarks>
    public static bool ParseBool(string raw, bool defaultValue) => Interpret(raw) ?? defaultValue;

    /// <summary>
    /// Trimmed and lowered invariantly, so " ON " reads true and null reads as blank, which is
    /// neither answer. BooleanTokens lists the same spellings, and changing one set alone makes a
    /// switch and an agent's argument disagree.
    /// </summary>
    private static bool? Interpret(string raw) => (raw ?? "").Trim().ToLowerInvariant() switch
    {
        "true" or "yes" or "on" or "1" => true,
        "off" or "no" or "false" or "0" => false,
        _ => null,
    };
}
