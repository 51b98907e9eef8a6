using System;
using System.Linq;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Gates the local-first doc-context store per account.
///
/// Order of checks when the signed-in email changes:
///   1. Compiled-in internal tester allowlist (covers testers without config).
///   2. <c>VELLAFEN_DOC_CACHE_EMAILS</c> env var (dev override; semicolon/comma separated).
///
/// <c>VELLAFEN_DOC_CACHE</c> is a master kill switch — set to <c>0</c> to disable the
/// cache even if an email matches either source above.
///
/// <c>VELLAFEN_DOC_CACHE_WARM=1</c> additionally pre-extracts the active doc's
/// feature tree on <c>DocumentActivated</c> (separate gate from <see cref="IsEnabled"/>).
/// </summary>
public static class DocContextCacheFlag
{
    private const string EmailsEnvKey    = "VELLAFEN_DOC_CACHE_EMAILS";
    private const string KillSwitchEnvKey = "VELLAFEN_DOC_CACHE";
    private const string WarmEnvKey      = "VELLAFEN_DOC_CACHE_WARM";

    private static readonly string[] CompiledAllowlist = new[]
    {
        "tester@internal.example"
    };

    /// <summary>
    /// Volatile because sign-in can set this flag on one thread while other threads read it.
    /// </summary>
    private static volatile bool _enabled;

    /// <summary>True when the cache is active for the current session's email.</summary>
    public static bool IsEnabled => _enabled;

    /// <summary>True when pre-warm is enabled AND the cache is globally enabled.</summary>
    public static bool IsWarmEnabled =>
        _enabled && string.Equals(EnvLoader.GetEnv(WarmEnvKey, "0")?.Trim(), "1", StringComparison.Ordinal);

    /// <summary>
    /// Recomputes <see cref="IsEnabled"/> after a sign-in event.
    /// Logs a single transition line (disabled → enabled or enabled → disabled).
    /// </summary>
    public static void SetSignedInEmail(string? email)
    {
        // A missing variable reads as "". The kill switch only acts on an exact "0", so an empty
        // value leaves the cache on.
        var next = ComputeEnabled(email, key => EnvLoader.GetEnv(key, ""));
        if (next != _enabled)
        {
            _enabled = next;
            try { Logger.Info($"[DocContext] store {(next ? "enabled" : "disabled")} for current account"); } catch { /* never fail sign-in over a log */ }
        }
        else
        {
            // Assigned again even when unchanged, so only a real transition produces a log line.
            _enabled = next;
        }
    }

    /// <summary>
    /// Decision rule, factored out for tests. Pure function of (email, env-getter).
    /// </summary>
    public static bool ComputeEnabled(string? email, Func<string, string?> getEnv)
    {
        // A blank email always disables the cache, even when the allowlist or environment variable
        // would match.
        if (string.IsNullOrWhiteSpace(email)) return false;

        var killSwitch = getEnv(KillSwitchEnvKey)?.Trim();
        // The kill switch is checked before any allowlist, so "0" overrides every email match.
        if (string.Equals(killSwitch, "0", StringComparison.Ordinal)) return false;

        var normalizedEmail = email.Trim();

        foreach (var allowed in CompiledAllowlist)
        {
            if (string.Equals(normalizedEmail, allowed, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        var envEmails = getEnv(EmailsEnvKey);
        if (!string.IsNullOrWhiteSpace(envEmails))
        {
            // Entries separated by ';' or ',' are accepted and empty ones skipped. For example
            // "a@x;;b@y, c@z" gives three addresses, each trimmed and compared case-insensitively.
            var parts = envEmails.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in parts)
            {
                if (string.Equals(normalizedEmail, raw.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        return false;
    }
}
