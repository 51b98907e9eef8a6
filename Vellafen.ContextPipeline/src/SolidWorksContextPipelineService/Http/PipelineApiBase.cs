/*
 * Resolves the hosted API base URL from the first non-blank source, checked in a fixed order: the
 * cached value, the VELLAFEN_API_BASE_URL environment variable, an ApiBaseUrl property in
 * Vellafen.Api.json beside the executing assembly, then an HKLM registry value. The value that is
 * found has surrounding whitespace and trailing slashes trimmed, and it is cached for later calls.
 * ShouldUseHostedPipeline adds an environment opt-out on top of this lookup. ClearCache makes the
 * next lookup read every source again.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Http;

/// <summary>
/// Resolves managed API base URL for the SolidWorks add-in.
/// </summary>
public static class PipelineApiBase
{
    private static string? _cached;

    /// <summary>Returns null when no base URL is configured.</summary>
    public static string? TryGetBaseUrl()
    {
        if (!string.IsNullOrWhiteSpace(_cached))
        {
            return _cached.TrimEnd('/');
        }

        var envUrl = Environment.GetEnvironmentVariable("VELLAFEN_API_BASE_URL");
        if (!string.IsNullOrWhiteSpace(envUrl))
        {
            _cached = envUrl.Trim().TrimEnd('/');
            return _cached;
        }

        // A missing directory, a missing file, malformed JSON or a read failure is swallowed, so
        // the lookup falls through to the registry.
        try
        {
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!string.IsNullOrEmpty(dir))
            {
                var jsonPath = Path.Combine(dir, "Vellafen.Api.json");
                if (File.Exists(jsonPath))
                {
                    var root = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(jsonPath));
                    var url = root["ApiBaseUrl"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        _cached = url.Trim().TrimEnd('/');
                        return _cached;
                    }
                }
            }
        }
        catch
        {
            // ignore
        }

        try
        {
            var reg = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\VELLAFEN", "ApiBaseUrl", null) as string;
            if (!string.IsNullOrWhiteSpace(reg))
            {
                _cached = reg.Trim().TrimEnd('/');
                return _cached;
            }
        }
        catch
        {
            // ignore
        }

        // Nothing is cached on failure, so the next call retries every source.
        return null;
    }

    /// <summary>True when a cloud API base is configured (default: same as <see cref="TryGetBaseUrl"/>).</summary>
    public static bool ShouldUseHostedPipeline()
    {
        // Setting VELLAFEN_PIPELINE_CLOUD to 0 turns off hosted use even when a URL resolves.
        if (string.Equals(Environment.GetEnvironmentVariable("VELLAFEN_PIPELINE_CLOUD"), "0", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return !string.IsNullOrWhiteSpace(TryGetBaseUrl());
    }

    /// <summary>Clears cached API URL.</summary>
    public static void ClearCache() => _cached = null;
}
