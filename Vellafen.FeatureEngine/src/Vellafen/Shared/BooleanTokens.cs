namespace Vellafen.Shared;

/// <summary>The spellings an agent writes a boolean in - shared by the parameter and the argv reader</summary>
public static class BooleanTokens
{
    public static readonly string[] True = ["true", "yes", "1", "on"];
    public static readonly string[] False = ["false", "no", "0", "off"];

    public static bool TryRead(string token, out bool value)
    {
        // Same normalising as EnvFlags, so " Yes " reads true. Null or an unknown spelling returns
        // false, with value false.
        var lowered = (token ?? "").Trim().ToLowerInvariant();
        if (Array.IndexOf(True, lowered) >= 0) { value = true; return true; }
        if (Array.IndexOf(False, lowered) >= 0) { value = false; return true; }
        value = false;
        return false;
    }
}
