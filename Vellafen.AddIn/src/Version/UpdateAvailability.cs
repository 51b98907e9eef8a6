using System;
using System.Net.Http;
using System.Threading.Tasks;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Version;

using Version = System.Version;

/// <summary>
/// Acts on the headers the server already sent, instead of waiting for the next opportunity to ask:
/// when a response advertises a version newer than the running one, the attached recheck runs once
/// for that version.
/// </summary>
internal static class UpdateAvailability
{
    private static readonly object Gate = new();
    private static Version? _signalled;
    private static Func<Task>? _recheck;

    /// <summary>Arms the response hook with the action it is allowed to run.</summary>
    public static void Attach(Func<Task> recheck)
    {
        lock (Gate)
            _recheck = recheck;
    }

    public static void Observe(HttpResponseMessage response)
    {
        var latest = UpdateAdvisory.LatestVersion(response);
        if (latest is null)
            return;

        // A server version no newer than the running one, including the same one, never triggers a
        // recheck.
        var installed = VersionCheckService.RunningVersion;
        if (latest <= installed)
            return;

        Func<Task>? recheck;
        lock (Gate)
        {
            if (_recheck is null)
                return;

            // One recheck per version learned, not one per response carrying it.
            // A later, higher announcement still re-checks.
            if (_signalled is not null && _signalled >= latest)
                return;

            // The action is copied inside the lock but run outside it, so a slow recheck never
            // holds Gate.
            _signalled = latest;
            recheck = _recheck;
        }

        Logger.Info(
            $"UpdateAvailability: server advertises {latest} (running {installed}) — rechecking.");

        // The response is already in hand; the check that acts on it is not a reason to keep
        // whoever is on the other end of it waiting. A failure belongs to the check and to nobody else.
        _ = RecheckAsync(recheck);
    }

    private static async Task RecheckAsync(Func<Task> recheck)
    {
        try
        {
            // Exceptions are caught and logged here because the task is discarded by the caller.
            await recheck().ConfigureAwait(false);
        }
        catch (Exception err)
        {
            Logger.Warn("UpdateAvailability: version recheck failed (non-fatal): " + err.Message);
        }
    }
}
