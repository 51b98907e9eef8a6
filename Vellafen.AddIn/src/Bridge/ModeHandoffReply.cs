using Vellafen.AddIn.Core.DynamicContext;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>The chat reply shown when a request belongs to another mode, kept apart from <see cref="ModeHandoff"/> because it only has meaning in the WebView host.</summary>
internal static class ModeHandoffReply
{
    internal static JObject For(string targetMode)
    {
        // Title-casing is for the English transcript only, so "drawing" shows as "Drawing". The
        // args carry the mode exactly as given.
        var display = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(targetMode);
        var reply = LocalizedPayload.Text(
            "chat.requestBelongsToMode",
            $"{display} mode handles this request.",
            new JObject { ["mode"] = targetMode });
        // Stamping the handoff onto the reply lets the renderer switch modes from this same
        // payload.
        ModeHandoff.Stamp(reply, targetMode);
        return reply;
    }
}
