using System;
using Microsoft.Win32;

namespace Vellafen.Shared;

/// <summary>Reads and compares the recorded bundle upgrade code.</summary>
public static class BundleFamily
{
    /// <summary>The trimmed recorded code, or <c>null</c>.</summary>
    public static string Recorded()
    {
        // Always reads the 64-bit registry view, so a 32-bit process still sees the same key.
        using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
            .OpenSubKey(@"SOFTWARE\VELLAFEN");
        // Missing key, non-string value or blank value all give null.
        return key?.GetValue("BundleUpgradeCode") as string is { } recorded && !string.IsNullOrWhiteSpace(recorded)
            ? recorded.Trim()
            : null;
    }

    /// <summary><c>null</c> unless it parses.</summary>
    public static Guid? Of(string code) => Guid.TryParse(code?.Trim(), out var id) ? id : null;

    /// <summary>
    /// Compares as GUIDs, so case, braces and surrounding whitespace don't matter; false if either
    /// side fails to parse.
    /// </summary>
    public static bool Same(string one, string other) => Of(one) is { } a && Of(other) is { } b && a == b;
}
