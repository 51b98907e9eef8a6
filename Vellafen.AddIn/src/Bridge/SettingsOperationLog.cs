using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// One line <b>named for the action</b> each learning-group action closes with, in its own format:
/// <c>VELLAFEN_SETTINGS_OP action=&lt;what was asked&gt; outcome=success|failure</c>.
/// </summary>
internal static class SettingsOperationLog
{
    public static void Record(string action, bool success)
    {
        // The outcome is always one of the two words, so log readers can match on it exactly.
        Logger.Info($"VELLAFEN_SETTINGS_OP action={action} outcome={(success ? "success" : "failure")}");
    }
}
