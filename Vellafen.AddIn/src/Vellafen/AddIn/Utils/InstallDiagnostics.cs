/*
 * Builds one multi-line snapshot of how the add-in is installed and hosted, and logs it as a
 * single Info entry. It records the running assembly's path and version, the effective API
 * endpoint, files beside the assembly, installer-written HKLM keys, the 64-bit COM class
 * registration, the WebView2 runtime version and any loaded libcef module. Every probe appends to
 * one shared StringBuilder. The WebView2 and module probes catch their own failures so the rest
 * still logs; any other exception drops the snapshot and logs one warning instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using Vellafen.Shared;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace Vellafen.AddIn.Utils;

/// <summary>Logs HKLM / runtime facts (helps distinguish install vs. env vs. host).</summary>
internal static class InstallDiagnostics
{
    private const string AddInGuid = "{8a9f4d5e-7c3b-4e8f-9a1d-2b6e5f8c3d4a}";

    /// <summary>
    /// The HKLM add-in key the snapshot checks; when OpenSubKey returns null for it, the snapshot
    /// reports it as missing.
    /// </summary>
    private static readonly string AddInRegKey = $@"SOFTWARE\SolidWorks\AddIns\{AddInGuid}";

    internal const string EndpointOverrideAbsent =
        "Vellafen.Api.json: not present, which is what a release install ships — the endpoint below comes from HKLM.";

    internal const string EndpointOverridePresent =
        "Vellafen.Api.json: present — this is a developer endpoint override and it outranks HKLM.";

    /// <summary>Path of the installer's script log.</summary>
    internal static string MsiTraceLogPath => UpdatePaths.InstallScriptLog;

    /// <summary>
    /// Picks between the two wording constants so the log line and any caller share exactly the
    /// same text.
    /// </summary>
    internal static string DescribeEndpointOverrideFile(bool present) =>
        present ? EndpointOverridePresent : EndpointOverrideAbsent;

    public static void LogSolidWorksInstallContext()
    {
        try
        {
            var sb = new StringBuilder(2048);
            sb.AppendLine("[InstallDiagnostics] --- SolidWorks / COM snapshot ---");
            var asm = Assembly.GetExecutingAssembly();
            var loc = asm.Location;
            sb.AppendLine($"[InstallDiagnostics] Executing assembly: {(string.IsNullOrEmpty(loc) ? "(empty)" : loc)}");
            sb.AppendLine($"[InstallDiagnostics] Running version: {asm.GetName().Version?.ToString() ?? "(unknown)"}");
            sb.AppendLine($"[InstallDiagnostics] Endpoint override enabled: {VellafenApiBase.EndpointOverridesEnabled()}");
            sb.AppendLine($"[InstallDiagnostics] Effective ApiBaseUrl: {VellafenApiBase.TryGetBaseUrl() ?? "(unset)"}");

            // Location is empty for an assembly loaded without a file, and then the comhost and
            // Vellafen.Api.json checks are skipped.
            var dir = string.IsNullOrEmpty(loc) ? null : Path.GetDirectoryName(loc);
            if (!string.IsNullOrEmpty(dir))
            {
                var comhost = Path.Combine(dir, "Vellafen.AddIn.comhost.dll");
                sb.AppendLine($"[InstallDiagnostics] comhost exists: {File.Exists(comhost)} path={comhost}");
                var apiJson = Path.Combine(dir, "Vellafen.Api.json");
                sb.AppendLine($"[InstallDiagnostics] {DescribeEndpointOverrideFile(File.Exists(apiJson))}");
            }

            using (var add = Registry.LocalMachine.OpenSubKey(AddInRegKey))
            {
                if (add == null)
                    sb.AppendLine($@"[InstallDiagnostics] MISSING HKLM\{AddInRegKey} (installer did not write SolidWorks Add-Ins key?)");
                else
                {
                    var names = add.GetValueNames();
                    sb.AppendLine($@"[InstallDiagnostics] HKLM AddIns key OK; value names: {string.Join(", ", names)}");
                    // A null name reads the key's default (unnamed) value, which is null when it
                    // was never set.
                    var def = add.GetValue(null);
                    sb.AppendLine($"[InstallDiagnostics] AddIns default (unnamed) value: {(def is null ? "(null — SolidWorks may hide the add-in)" : $"{def} type={def.GetType().Name}")}");
                }
            }

            using (var cad = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\VELLAFEN"))
            {
                if (cad == null)
                    sb.AppendLine(@"[InstallDiagnostics] HKLM\SOFTWARE\VELLAFEN missing (ApiBaseUrl not from MSI?)");
                else
                {
                    var u = cad.GetValue("ApiBaseUrl") as string;
                    // The value is trimmed only for display; a missing value, an empty value or a
                    // non-string value all show as "(empty)".
                    sb.AppendLine($"[InstallDiagnostics] HKLM ApiBaseUrl: {(string.IsNullOrEmpty(u) ? "(empty)" : u.Trim())}");
                }
            }

            // HKCR is opened in the 64-bit view explicitly, while the HKLM reads above use the
            // process's default view. The CLSID path spells the GUID inline, with doubled braces
            // that become literal braces, so it must stay in step with AddInGuid.
            using (var classesRoot = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64))
            using (var clsid = classesRoot.OpenSubKey($@"CLSID\{{8a9f4d5e-7c3b-4e8f-9a1d-2b6e5f8c3d4a}}"))
                sb.AppendLine($"[InstallDiagnostics] COM registered (HKCR 64-bit CLSID): {clsid != null}");

            try
            {
                // A null or empty version string is shown as not installed; a thrown lookup is
                // logged inline so the later probes still run.
                var wv2 = CoreWebView2Environment.GetAvailableBrowserVersionString();
                sb.AppendLine($"[InstallDiagnostics] WebView2 runtime: {(string.IsNullOrEmpty(wv2) ? "(not installed)" : wv2)}");
            }
            catch (Exception wx)
            {
                sb.AppendLine($"[InstallDiagnostics] WebView2 runtime: lookup failed — {wx.Message}");
            }

            try
            {
                // Enumerating process modules can throw, which the empty catch absorbs. The break
                // means only the first libcef module is reported.
                foreach (ProcessModule m in Process.GetCurrentProcess().Modules)
                {
                    if (m.ModuleName.StartsWith("libcef", StringComparison.OrdinalIgnoreCase))
                    {
                        sb.AppendLine($"[InstallDiagnostics] CEF loaded in-process: {m.FileName} v{m.FileVersionInfo.FileVersion ?? "?"}");
                        break;
                    }
                }
            }
            catch { /* module iteration can fail; non-fatal */ }

            sb.AppendLine($"[InstallDiagnostics] MSI trace log: {MsiTraceLogPath}");
            // TrimEnd removes the newline left by the last AppendLine, so the entry does not end
            // in a blank line.
            Logger.Info(sb.ToString().TrimEnd());
        }
        catch (Exception ex)
        {
            // Only the message is kept: the partial snapshot and the stack trace are dropped.
            Logger.Warn($"[InstallDiagnostics] {ex.Message}");
        }
    }
}
