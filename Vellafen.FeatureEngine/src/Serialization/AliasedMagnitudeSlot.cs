using System.Text.Json;

namespace Vellafen.FeatureEngine.Serialization;

/// <summary>
/// Alias-safe resolution of a batch parameter's numeric magnitude, whatever accepted name the
/// client chose for it.
///
/// <para>
/// Two spellings carrying the same number agree; two carrying different numbers are a conflict
/// that names both keys rather than letting one win silently.
/// </para>
/// </summary>
internal struct AliasedMagnitudeSlot
{
    /// <summary>
    /// Null means no spelling has been assigned yet; the first assignment fixes the value that
    /// later spellings must match.
    /// </summary>
    private double? _value;
    /// <summary>
    /// Kept so a conflict message can name the first spelling alongside the one that disagreed.
    /// </summary>
    private string? _key;

    /// <summary>The agreed magnitude, when a spelling was supplied; otherwise null.</summary>
    internal readonly double? Value => _value;

    internal readonly bool HasValue => _value.HasValue;

    /// <summary>
    /// Records one spelling's candidate, or reports the conflict. Two spellings agreeing exactly —
    /// caller code is free to emit the duplicate — are not a conflict.
    /// </summary>
    internal bool TryAssign(string key, double candidate, out string? conflict)
    {
        conflict = null;
        if (_value is { } agreed)
        {
            // A tolerance of 1e-9 lets values that differ only by rounding agree; the first
            // spelling's value is the one kept.
            if (Math.Abs(agreed - candidate) <= 1e-9) return true;

            conflict =
                $"'{_key}' and '{key}' are aliases for the same value but carry different numbers " +
                $"({agreed:0.####} vs {candidate:0.####}). Send exactly one of them.";
            // On a conflict the first value stays, so the slot never changes after its first
            // assignment.
            return false;
        }
        _value = candidate;
        _key = key;
        return true;
    }
}
