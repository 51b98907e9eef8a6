using System;
using System.IO;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Version;

using Version = System.Version;

/// <summary>
/// The durable account of attempts at one update target. It outlives the process, so a version
/// that has been tried <see cref="MaxAttempts"/> times without being installed stops being offered.
/// </summary>
internal static class UpdateAttemptLedger
{
    /// <summary>
    /// Default for <see cref="MaxAttempts"/>, which an environment variable may override.
    /// </summary>
    private const int DefaultMaxAttempts = 3;

    public static int MaxAttempts =>
        EnvNumbers.PositiveInt("VELLAFEN_UPDATE_MAX_ATTEMPTS", DefaultMaxAttempts);

    private const string TargetField = "targetVersion";
    private const string AttemptsField = "attempts";
    private const string OutcomeField = "lastOutcome";
    private const string RecordedAtField = "recordedAtUtc";

    /// <summary>What the ledger holds, reduced to what a policy is allowed to act on.</summary>
    public static UpdateAttemptState Read()
    {
        try
        {
            if (!File.Exists(UpdatePaths.AttemptLedger))
                return new UpdateAttemptState();

            // Missing fields read as no target, zero attempts and an empty outcome; any parse
            // error is treated as no ledger.
            var doc = JObject.Parse(File.ReadAllText(UpdatePaths.AttemptLedger));
            return new UpdateAttemptState
            {
                Target = Version.TryParse(doc.Value<string>(TargetField), out var parsed) ? parsed : null,
                Attempts = doc.Value<int?>(AttemptsField) ?? 0,
                LastOutcome = doc.Value<string>(OutcomeField) ?? "",
            };
        }
        catch (Exception err)
        {
            Logger.Warn($"UpdateAttemptLedger: unreadable ledger, treating the target as untried ({err.Message}).");
            return new UpdateAttemptState();
        }
    }

    /// <summary>
    /// A launch is being made at <paramref name="target"/>. It is written before <c>Process.Start</c>
    /// returns: a ledger that failed to record an attempt that happened is the counter lying downward.
    /// </summary>
    public static void RecordAttempt(Version target) => Increment(target, outcome: null);

    /// <summary>
    /// The installer could not be obtained. This counts as an attempt and records the reason.
    /// </summary>
    public static void RecordFailedDownload(Version target, string reason) =>
        Increment(target, "download-failed:" + reason);

    private static void Increment(Version target, string? outcome)
    {
        var before = Read();
        // Version equality compares values, so a ledger read from text still matches the same
        // release.
        var sameTarget = before.Target == target;

        // A new target restarts the count at 1 and drops the old outcome; the same target keeps
        // its outcome unless a new one is given.
        Write(new UpdateAttemptState
        {
            Target = target,
            Attempts = sameTarget ? before.Attempts + 1 : 1,
            LastOutcome = outcome ?? (sameTarget ? before.LastOutcome : ""),
        });
    }

    /// <summary>What the launcher reported — next to the count that <see cref="RecordAttempt"/> made.</summary>
    public static void RecordLauncherOutcome(string outcome)
    {
        var current = Read();
        // With no recorded target there is no count to annotate, so the outcome is dropped.
        if (current.Target is null)
            return;

        Write(new UpdateAttemptState { Target = current.Target, Attempts = current.Attempts, LastOutcome = outcome });
    }

    /// <summary>
    /// Whether the pane may stop offering <paramref name="latest"/>: that exact version has been
    /// attempted <see cref="MaxAttempts"/> times and is still not the one running. The three
    /// together are the whole condition — an older recorded target, an unspent budget, or an
    /// already installed version each mean offering it is still honest.
    /// </summary>
    public static bool HasGivenUp(Version? running, Version? latest, out UpdateAttemptState state)
    {
        state = Read();

        // A ledger that names no version must not convict any release.
        if (state.Target is null)
            return false;

        // Installed after all: the count for this version is no longer needed.
        if (running == state.Target)
        {
            // Clearing here resets the ledger as a side effect of a read, so a reinstall of the
            // same version would start untried.
            Clear();
            state = new UpdateAttemptState();
            return false;
        }

        // Versions are strictly increasing, so a newer release is its own budget: the offer for
        // it must not depend on what the previous one happened to do.
        return state.Target == latest && state.Attempts >= MaxAttempts;
    }

    /// <summary>
    /// Back to zero: deletes the ledger, so the next target starts untried.
    /// </summary>
    public static void Clear()
    {
        try
        {
            if (File.Exists(UpdatePaths.AttemptLedger))
                File.Delete(UpdatePaths.AttemptLedger);
        }
        catch (Exception err)
        {
            Logger.Warn($"UpdateAttemptLedger: could not clear the ledger ({err.Message}).");
        }
    }

    private static void Write(UpdateAttemptState state)
    {
        try
        {
            Directory.CreateDirectory(UpdatePaths.Root);
            var doc = new JObject
            {
                [TargetField] = state.Target?.ToString() ?? "",
                [AttemptsField] = state.Attempts,
                [OutcomeField] = state.LastOutcome,
                [RecordedAtField] = DateTimeOffset.UtcNow.ToString("o"),
            };

            // Written as a whole file each time; the last writer wins, with no merge between
            // concurrent writers.
            File.WriteAllText(UpdatePaths.AttemptLedger, doc.ToString(Formatting.None));
        }
        catch (Exception err)
        {
            // The brake is advisory: a failed write must not be what stops an honest update.
            Logger.Warn($"UpdateAttemptLedger: could not record attempt {state.Attempts} for {state.Target} ({err.Message}).");
        }
    }
}

/// <summary>What this machine has done about a published version, enough for the pane to decide.</summary>
internal sealed class UpdateAttemptState
{
    public Version? Target { get; init; }

    public int Attempts { get; init; }

    public string LastOutcome { get; init; } = "";
}
