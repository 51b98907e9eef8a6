using Vellafen.FeatureEngine;
using Vellafen.FeatureEngine.Dispatch;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ExtrudeEdit;

/// <summary>
/// Direction vocabulary for extrude edits. Forward and backward aliases are accepted —
/// any other value is refused rather than guessed.
/// </summary>
public static class ExtrudeDirectionVocabulary
{
    /// <summary>
    /// Parses a direction token. Returns <c>true</c> for forward (Direction 1),
    /// <c>false</c> for backward (Direction 2), <c>null</c> for anything unrecognised.
    /// </summary>
    public static bool? Read(string token)
    {
        // Trim and lower-case first, so " Forward " and "D2" are accepted the same as their plain
        // forms.
        switch (token.ToLowerInvariant().Trim())
        {
            // Both "2" and "d2" map to Direction 2; these spellings must stay in step with
            // Accepted.
            case "backward": case "d2": case "direction2": case "reverse": case "back": case "2": return false;
            case "d1": case "direction1": case "forward": case "first": case "1": return true;
            // Unknown tokens return null instead of defaulting to Direction 1, so a typo is
            // refused rather than editing the wrong side.
            default: return null;
        }
    }

    /// <summary>List offered in the tool schema.</summary>
    public static readonly string[] Accepted =
        { "forward", "d1", "1", "direction1", "first", "backward", "d2", "2", "direction2", "reverse", "back" };
}
