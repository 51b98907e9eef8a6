using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Telemetry;

// Scrubs logs before they are uploaded off the user's machine, line by line, with the same
// rules telemetry uses (TelemetryRedaction.ScrubLogLine, applied inside serialized JSON too).
internal static class DiagnosticsRedaction
{
    internal static string Redact(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            // Null becomes an empty string, so callers always get a non-null result.
            return text ?? string.Empty;
        }

        // Newline-split, redact per line, rejoin with '\n' (a '\r' stays on its line), so the
        // line layout survives.
        string[] lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            lines[i] = TelemetryRedaction.ScrubSerializedJsonLine(
                lines[i], TelemetryRedaction.ScrubLogLine);
        }

        return string.Join("\n", lines);
    }
}
