using System.Linq;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// The web app's wire for a save that could not be completed. Built from anonymous types rather
/// than hand-built dictionaries: the client reads these keys, and a misspelled one here would fail
/// as a silent <c>undefined</c> diagnostic rather than anything the compiler catches.
/// </summary>
internal static class UpdateSaveWire
{
    internal static JObject Held(UpdateSaveVerdict verdict)
    {
        // With no document names listed, it falls back to the generic message, for example when
        // the walk was uncertain but no document was named.
        var names = string.Join(", ", verdict.NotSaved.Select(d => d.Name));
        var message = names.Length == 0
            ? "SolidWorks was left open because VELLAFEN could not confirm every open document is saved."
            : $"SolidWorks was left open because VELLAFEN could not save: {names}.";
        // The English result is sent along with the localization key, so clients without that key
        // still have readable text.
        return LocalizedPayload.Stamp(
            JObject.FromObject(new
            {
                result = message,
                notSaved = verdict.NotSaved.Select(d => new
                {
                    name = d.Name,
                    reason = UnsavedWorkReasons.Of(d.Reason)
                }),
                certain = verdict.Certain,
                recoveryFolder = verdict.RecoveryFolder
            }),
            "update.unsavedWorkRemains");
    }
}
