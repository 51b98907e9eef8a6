using Vellafen.AddIn.Core.Telemetry;
using Vellafen.AddIn.Core.Version;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>The decision an <c>update-apply</c> request carries, and reporting it to telemetry.</summary>
/// <remarks>
/// Neither fact was recorded anywhere before, so an update that found nothing to save read the
/// same as one that checked and found every document saved.
/// </remarks>
internal static class UpdateApplyIntent
{
    /// <summary>
    /// The client's save-first choice off the request. A request that omits it stays on the
    /// saving path, so an older web bundle's requests keep the behaviour they were written
    /// against.
    /// </summary>
    internal static bool SaveFirst(JObject payload) =>
        payload?["saveFirst"]?.Value<bool?>() ?? true;

    internal static void Report(System.Version targetVersion, bool saveFirst, UpdateSaveVerdict verdict)
    {
        // Info is used only when the save will proceed and the client chose to save first.
        // Skipping the save, or being held open, is logged as Warn so it stands out.
        VellafenTelemetry.Emit("update_ops", verdict.Proceed && saveFirst ? TelemetryLevel.Info : TelemetryLevel.Warn, "update apply requested", new
        {
            target_version = targetVersion.ToString(),
            save_first = saveFirst,
            proceed = verdict.Proceed,
            unsaved_count = verdict.UnsavedCount,
            save_succeeded = verdict.Saved.SavedCount,
            save_failed = verdict.NotSaved.Count,
            running_version = VersionCheckService.RunningVersion.ToString()
        });
        // The flush runs in the background so reporting does not delay the update that follows.
        VellafenTelemetry.FlushInBackground();
    }
}
