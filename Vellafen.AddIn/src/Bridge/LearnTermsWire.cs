using Vellafen.AddIn.Core.Drawings;
using Vellafen.Shared;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>Reads the completion payload the renderer sends after a learn: the drawing language and the <c>keep</c> flag. An absent or non-boolean flag reads as false.</summary>
internal static class LearnTermsWire
{
    public static LearnTerms Of(JObject? payload)
    {
        var language = LanguageOf(payload);
        var keep = payload?["keep"] as JValue;
        // Only a real JSON boolean true gives consent. The string "true" or the number 1 reads as
        // false.
        var consent = keep?.Type == JTokenType.Boolean && keep.Value<bool>();
        return new LearnTerms(language, consent);
    }

    /// <summary>The drawing language the payload names, when it is a shipped one; otherwise null.</summary>
    public static string? LanguageOf(JObject? payload)
    {
        var raw = payload?["language"] as JValue;
        // A language that is not shipped, or not a string, gives null instead of falling back to
        // English.
        return raw?.Type == JTokenType.String && VellafenLanguages.IsShipped(raw.ToString())
            ? VellafenLanguages.ShippedOrEnglish(raw.ToString())
            : null;
    }
}
