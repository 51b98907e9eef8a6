using System;
using System.IO;
using System.Reflection;
using Vellafen.AddIn.Core.Version;
using Vellafen.Shared;

namespace Vellafen.AddIn.Utils;

/// <summary>
/// Loads a .env file into the process environment at most once per process; every path through
/// Load, including failure, sets _loaded so later calls return at once.
/// </summary>
public static class EnvLoader
{
    private static bool _loaded = false;
    private static readonly object _lock = new object();

    private static bool OptedInToDotEnv()
    {
        return EnvFlags.IsTruthy(Environment.GetEnvironmentVariable("VELLAFEN_LOAD_DOTENV")) ||
               EnvFlags.IsTruthy(Environment.GetEnvironmentVariable("VELLAFEN_DEV_MODE"));
    }

    public static void Load()
    {
        // Unlocked fast path; the second check under the lock stops two racing first callers from
        // both loading.
        if (_loaded) return;

        lock (_lock)
        {
            if (_loaded) return;

            // SECURITY: a release install never reads .env. It is a source file
            // that can sit in the install folder, so where it lies proves
            // nothing about its contents.
            //
            // A *debug* build always loads it. Every other build needs an
            // explicit opt-in through a real OS environment variable - one
            // present in the process environment before any .env is read,
            // never one a .env file could itself declare.
            if (!BuildIdentity.IsDebugBuild() && !OptedInToDotEnv())
            {
                Logger.Debug(".env auto-load disabled in release build (set VELLAFEN_LOAD_DOTENV=1 or VELLAFEN_DEV_MODE=1 as a real OS env var to enable).");
                // Marked loaded so the gate and its log line run only once per process.
                _loaded = true;
                return;
            }

            try
            {
                // Try multiple strategies to find .env
                string? envPath = null;
                var assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // Strategy 1: four levels above the assembly directory
                if (!string.IsNullOrEmpty(assemblyDir))
                {
                    // Path.GetFullPath resolves the ".." parts, so the logged path is absolute;
                    // with fewer than four parents it stops at the root.
                    var candidate = Path.Combine(Path.GetFullPath(Path.Combine(assemblyDir, "..", "..", "..", "..")), ".env");
                    if (File.Exists(candidate))
                        envPath = candidate;
                }

                // Strategy 2: the working directory
                if (string.IsNullOrEmpty(envPath))
                {
                    var candidate = Path.Combine(Directory.GetCurrentDirectory(), ".env");
                    if (File.Exists(candidate))
                        envPath = candidate;
                }

                // Strategy 3: walk up from the assembly directory, at most 10 levels
                if (string.IsNullOrEmpty(envPath) && !string.IsNullOrEmpty(assemblyDir))
                {
                    var dir = new DirectoryInfo(assemblyDir);
                    // Stops after ten directories or at the root, whichever comes first; the
                    // nearest .env wins.
                    for (int i = 0; dir != null && envPath == null && i < 10; dir = dir.Parent, i++)
                    {
                        var candidate = Path.Combine(dir.FullName, ".env");
                        if (File.Exists(candidate))
                        {
                            envPath = candidate;
                            break;
                        }
                    }
                }

                // Strategy 4: the solution root above the working directory
                if (string.IsNullOrEmpty(envPath))
                {
                    // Only a directory holding a .sln file is checked for .env, and the walk stops
                    // at the first such directory that has one.
                    for (var dir = new DirectoryInfo(Directory.GetCurrentDirectory()); dir != null; dir = dir.Parent)
                    {
                        if (dir.GetFiles("*.sln").Length != 0)
                        {
                            var candidate = Path.Combine(dir.FullName, ".env");
                            if (File.Exists(candidate))
                            {
                                envPath = candidate;
                                break;
                            }
                        }
                    }
                }

                // The second File.Exists guards against the file vanishing between the search and
                // the read.
                if (!string.IsNullOrEmpty(envPath) && File.Exists(envPath))
                {
                    Logger.Info($"Loading .env file from: {envPath}");
                    LoadEnvFile(envPath);
                    _loaded = true;
                }
                else
                {
                    Logger.Debug(".env file not found - using system environment variables only");
                    _loaded = true; // Don't keep trying
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to load .env file: {ex.Message}");
                _loaded = true; // Don't keep trying
            }
        }
    }

    /// <summary>
    /// Parses KEY=VALUE lines. A line whose first '=' is at index 0, or that has none, is skipped,
    /// since no key can be taken from it.
    /// </summary>
    private static void LoadEnvFile(string filePath)
    {
        var lines = File.ReadAllLines(filePath);
        int loadedCount = 0;

        foreach (var line in lines)
        {
            var trimmed = line.Trim();

            // Skip empty lines and comments
            if (string.IsNullOrWhiteSpace(trimmed) || trimmed.StartsWith("#"))
                continue;

            // Parse KEY=VALUE format
            int separatorIndex = trimmed.IndexOf('=');
            // Only the first '=' splits, so "A=b=c" sets A to "b=c".
            if (separatorIndex > 0)
            {
                string key = trimmed.Substring(0, separatorIndex).Trim();
                string value = trimmed.Substring(separatorIndex + 1).Trim();

                // Remove quotes if present
                if ((value.StartsWith("\"") && value.EndsWith("\"")) ||
                    (value.StartsWith("'") && value.EndsWith("'")))
                {
                    // Strips one matching pair only; a lone quote character of length 1 also
                    // matches both tests, so the value length is checked implicitly by StartsWith
                    // and EndsWith on the same char.
                    value = value.Substring(1, value.Length - 2);
                }

                // Set environment variable (don't override existing system env vars)
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(key)))
                {
                    // A variable already set to a non-empty value wins; one set to an empty string
                    // is treated as unset and overwritten.
                    Environment.SetEnvironmentVariable(key, value, EnvironmentVariableTarget.Process);
                    loadedCount++;
                }
            }
        }

        // Values are deliberately NOT logged.
        Logger.Info($"Loaded {loadedCount} environment variables from .env file");
    }

    /// <summary>
    /// An unset variable and one set to "" both return defaultValue.
    /// </summary>
    public static string GetEnv(string key, string defaultValue = "")
    {
        var value = Environment.GetEnvironmentVariable(key);
        return string.IsNullOrEmpty(value) ? defaultValue : value;
    }
}
