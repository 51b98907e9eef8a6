using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Utils;

/// <summary>
/// Resolves the backend base URLs for an installed client.
/// <para>
/// <b>Precedence:</b> (1) the <c>VELLAFEN_*_BASE_URL</c> env var — a Debug build only, or with
/// <c>VELLAFEN_ENDPOINT_OVERRIDE</c> set; (2) the selected environment's own keys — the <c>Environments</c>
/// section of <c>Vellafen.Api.json</c>, then <c>HKLM\SOFTWARE\VELLAFEN\Environments\{environment}\…</c>;
/// (3) when the selected environment is not the default one, the default environment's own keys;
/// (4) the baked keys of <c>Vellafen.Api.json</c> and <c>HKLM\SOFTWARE\VELLAFEN</c>.
/// </para>
/// </summary>
public static class VellafenApiBase
{
    private const string ApiBaseUrlName = "ApiBaseUrl";
    private const string WebApiBaseUrlName = "WebApiBaseUrl";
    private const string SiteBaseUrlName = "SiteBaseUrl";
    private const string DefaultEnvironmentName = "DefaultEnvironment";
    private const string EnvironmentsSection = "Environments";
    private const string RegistryRoot = @"HKEY_LOCAL_MACHINE\SOFTWARE\VELLAFEN";

    /// <summary>
    /// The environment this client is built for, which is the one it serves when nothing says otherwise.
    /// If none is recorded, <c>prod</c> is returned.
    /// </summary>
    public static string DefaultEnvironment => Vellafen.Shared.VellafenEnvironments.Normalize(
        FirstNonBlank(ReadJsonValue(DefaultEnvironmentName), ReadRegistryValue(DefaultEnvironmentName)),
        "prod");

    /// <summary>The environment whose base URLs this client resolves to.</summary>
    public static string SelectedEnvironment => ClientEnvironmentPreference.ReadEnvironment();

    /// <summary>The platform API base URL.</summary>
    public static string TryGetBaseUrl()
    {
        // Null when no source in the chain has a value; use RequireBaseUrl to fail loudly instead.
        return Resolve(ApiBaseUrlName, "VELLAFEN_API_BASE_URL");
    }

    public static string RequireBaseUrl()
    {
        return TryGetBaseUrl()
            ?? throw new InvalidOperationException(
                "VELLAFEN API base URL is not configured. Install VELLAFEN with a valid ApiBaseUrl registry value, "
                + "add Vellafen.Api.json next to the add-in, or set VELLAFEN_API_BASE_URL.");
    }

    /// <summary>
    /// The website API base URL. Distinct from <see cref="TryGetBaseUrl"/>.
    /// A missing value yields <c>null</c> — never a hardcoded URL.
    /// </summary>
    public static string TryGetWebApiBaseUrl()
    {
        return Resolve(WebApiBaseUrlName, "VELLAFEN_WEB_API_BASE_URL");
    }

    public static string RequireWebApiBaseUrl()
    {
        return TryGetWebApiBaseUrl()
            ?? throw new InvalidOperationException(
                "VELLAFEN website API base URL is not configured. Set VELLAFEN_WEB_API_BASE_URL, "
                + "add \"WebApiBaseUrl\" to Vellafen.Api.json, or set HKLM\\SOFTWARE\\VELLAFEN\\WebApiBaseUrl.");
    }

    /// <summary>
    /// The site root. Falls back to deriving it from <see cref="TryGetWebApiBaseUrl"/> — the content
    /// API lives under the site host (<c>api.vellafen.ai</c> → <c>vellafen.ai</c>).
    /// </summary>
    public static string TryGetSiteBaseUrl()
    {
        return Resolve(SiteBaseUrlName, "VELLAFEN_SITE_BASE_URL")
            ?? SiteFromWebApiHost(TryGetWebApiBaseUrl());
    }

    internal static string SiteFromWebApiHost(string webApiBaseUrl)
    {
        // Null for blank, relative or unparsable URLs and for hosts not starting with "api.".
        if (string.IsNullOrWhiteSpace(webApiBaseUrl)
            || !Uri.TryCreate(webApiBaseUrl, UriKind.Absolute, out var uri)
            || !uri.Host.StartsWith("api.", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return (uri.Scheme + "://" + uri.Host.Substring("api.".Length)).TrimEnd('/');
    }

    /// <summary>
    /// Keys are "{environment}/{name}" compared ordinally, so environment spelling must stay
    /// consistent with SelectedEnvironment.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Resolved =
        new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Resolves the selected environment's value, memoised per environment and name.
    /// The cache is keyed on the selection: choosing a different environment must not keep serving the old one.
    /// </summary>
    private static string Resolve(string name, string envKey)
    {
        var environment = SelectedEnvironment;
        var key = environment + "/" + name;
        if (Resolved.TryGetValue(key, out var cached))
        {
            return cached;
        }

        var value = ResolveUncached(name, envKey, environment);
        // Only non-null results are cached, so a missing value is looked up again on every call
        // and can appear later without ClearCache.
        if (value != null)
        {
            Resolved[key] = value;
        }

        return value;
    }

    /// <summary>
    /// The whole chain for one environment — override, the environment's own keys, the default environment's
    /// keys, then the build's own.
    /// </summary>
    private static string ResolveUncached(string name, string envKey, string environment)
    {
        // When the selected environment is the default, the default-environment lookup is skipped
        // because it would repeat the selected one.
        var defaultEnvironment = DefaultEnvironment;
        var usingTheBuildsOwnEnvironment = string.Equals(environment, defaultEnvironment, StringComparison.OrdinalIgnoreCase);

        var pick = PickEndpoint(
            overrideValue: EndpointOverridesEnabled() ? Environment.GetEnvironmentVariable(envKey) : null,
            forSelectedEnvironment: ForEnvironment(name, environment),
            forDefaultEnvironment: usingTheBuildsOwnEnvironment ? null : ForEnvironment(name, defaultEnvironment),
            bakedForTheDefault: Baked(name),
            selectedIsDefault: usingTheBuildsOwnEnvironment);

        // Warns on every uncached resolution that fell back, which is at most once per environment
        // and name until the cache is cleared.
        if (pick.StayedOnTheDefault)
        {
            Logger.Warn(
                $"VellafenApiBase: this build bakes no {name} for the '{environment}' environment, " +
                $"so it stays on '{defaultEnvironment}'. Reinstall from a build that bakes both.");
        }

        return pick.Value;
    }

    /// <summary>
    /// The chain, stopping at the first value present.
    /// </summary>
    internal static EndpointPick PickEndpoint(string overrideValue, string forSelectedEnvironment, string forDefaultEnvironment, string bakedForTheDefault, bool selectedIsDefault)
    {
        // Order matters: override, then the selected environment, then the default environment,
        // then baked values; blank values count as absent at every step.
        if (!string.IsNullOrWhiteSpace(overrideValue))
        {
            return new EndpointPick(Clean(overrideValue), StayedOnTheDefault: false);
        }

        if (!string.IsNullOrWhiteSpace(forSelectedEnvironment))
        {
            return new EndpointPick(Clean(forSelectedEnvironment), StayedOnTheDefault: false);
        }

        // On the default environment, a missing selected value goes straight to the baked value,
        // which is not reported as a fallback.
        if (selectedIsDefault)
        {
            return new EndpointPick(Clean(bakedForTheDefault), StayedOnTheDefault: false);
        }

        var fallback = !string.IsNullOrWhiteSpace(forDefaultEnvironment) ? forDefaultEnvironment : bakedForTheDefault;
        // StayedOnTheDefault is only true when a fallback value actually exists; if nothing is
        // found the result is null with no warning.
        return new EndpointPick(Clean(fallback), StayedOnTheDefault: !string.IsNullOrWhiteSpace(fallback));
    }

    private static string Clean(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim().TrimEnd('/');

    /// <summary>
    /// One key under the environment's own keys — <c>HKLM\SOFTWARE\VELLAFEN\Environments\{environment}\{name}</c>
    /// for the registry, <c>{ "Environments": { "{environment}": { … } } }</c> for the json file.
    /// </summary>
    private static string ForEnvironment(string name, string environment) =>
        FirstNonBlank(ReadJsonEnvironmentValue(environment, name), ReadRegistryValue($@"{EnvironmentsSection}\{environment}", name))
            ?.TrimEnd('/');

    /// <summary>The value the build itself bakes in.</summary>
    private static string Baked(string name) =>
        FirstNonBlank(ReadJsonValue(name), ReadRegistryValue(name))?.TrimEnd('/');

    /// <summary>
    /// Returns the first argument that isn't null or whitespace, trimmed; null when all are blank.
    /// </summary>
    private static string FirstNonBlank(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }

    /// <summary>
    /// Honours the environment overrides in a Debug build, or in any build when
    /// <c>VELLAFEN_ENDPOINT_OVERRIDE</c> is set.
    /// </summary>
    internal static bool EndpointOverridesEnabled() =>
        ResolveEndpointOverridesEnabled(
            Vellafen.AddIn.Core.Version.BuildIdentity.IsDebugBuild(),
            Environment.GetEnvironmentVariable("VELLAFEN_ENDPOINT_OVERRIDE"),
            Environment.GetEnvironmentVariable("VELLAFEN_DEV_MODE"));

    /// <param name="isDebugBuild">Whether this is a Debug (developer) build.</param>
    /// <param name="endpointOverride">The value of <c>VELLAFEN_ENDPOINT_OVERRIDE</c>.</param>
    /// <param name="devMode">The value of <c>VELLAFEN_DEV_MODE</c>.</param>
    internal static bool ResolveEndpointOverridesEnabled(bool isDebugBuild, string endpointOverride, string devMode) =>
        // The devMode argument is not consulted.
        isDebugBuild || Vellafen.Shared.EnvFlags.IsTruthy(endpointOverride);

    /// <summary>
    /// The file is read and parsed again on every call; a missing directory, missing file, read
    /// error or invalid JSON all give null.
    /// </summary>
    private static JObject ApiJson()
    {
        try
        {
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrEmpty(dir))
            {
                return null;
            }

            var path = Path.Combine(dir, "Vellafen.Api.json");
            if (!File.Exists(path))
            {
                return null;
            }

            var text = File.ReadAllText(path);
            return JObject.Parse(text);
        }
        catch
        {
            return null;
        }
    }

    private static string ReadJsonValue(string key)
    {
        var json = ApiJson();
        return json?[key]?.ToString();
    }

    private static string ReadJsonEnvironmentValue(string environment, string key)
    {
        var json = ApiJson();
        // A missing section, environment or key at any level yields null instead of an error.
        return (json?[EnvironmentsSection])?[environment]?[key]?.ToString();
    }

    private static string ReadRegistryValue(string name) => ReadRegistryValue(null, name);

    private static string ReadRegistryValue(string subKey, string name)
    {
        try
        {
            var path = subKey == null ? RegistryRoot : $@"{RegistryRoot}\{subKey}";
            // Non-string registry values, such as DWORDs, read as null.
            return Registry.GetValue(path, name, null) as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Must be called after the environment selection or configuration changes, or cached URLs keep
    /// being served.
    /// </summary>
    public static void ClearCache()
    {
        Resolved.Clear();
    }

    /// <summary>
    /// The result of <see cref="PickEndpoint"/>. <see cref="StayedOnTheDefault"/> is set when the selected
    /// environment has no such key, so the client kept the default environment's value instead.
    /// </summary>
    internal readonly record struct EndpointPick(string Value, bool StayedOnTheDefault);
}
