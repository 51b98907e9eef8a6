using System;
using System.Collections.Generic;
using System.IO;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using WindowsPath = System.IO.Path;

namespace Vellafen.FeatureEngine.Operations.SaveExport;

/// <summary>
/// The write sandbox for the export tools — the single place that decides whether a path may be
/// written to.
/// </summary>
/// <remarks>
/// Everything here is <b>deny-first</b>: it refuses empty, traversing and not fully qualified
/// paths, locations protected by the organisation, system folders, another account's profile,
/// a bare drive root, paths outside an operator-set confinement, and an existing file unless
/// overwriting is allowed.
/// </remarks>
public static class SaveExportPathSandbox
{
    private const string ToolName = "save_or_export";

    /// <summary>
    /// Operator-set confinement. Separated by the platform path separator, absolute folders.
    /// Unset changes nothing. When set, writes are confined to these folders and to the active
    /// document's own folder.
    /// </summary>
    public const string ConfinementEnvVar = "VELLAFEN_EXPORT_ROOTS";

    /// <summary>
    /// Decide whether <paramref name="path"/> may be written to.
    /// </summary>
    /// <param name="path">Target file path exactly as the caller supplied it.</param>
    /// <param name="activeDocumentDirectory">
    /// Folder of the open model, or <see langword="null"/> when there is none. Writes into it are
    /// exempt from the other-profile refusal, it is added to a configured confinement, and it is
    /// used as the example in a refusal's advice line.
    /// </param>
    /// <param name="overwrite">Whether an existing target may be replaced.</param>
    /// <param name="fileExists">Existence probe — injectable so tests do not touch disk.</param>
    /// <param name="activeDocumentPath">
    /// Full path of the open model, or <see langword="null"/> when there is none. An existing file
    /// that matches it is exempt from the no-overwrite refusal.
    /// </param>
    /// <param name="stance">
    /// How this host was launched — passed to <c>ProtectedPathGuard.RefusalForPath</c>.
    /// </param>
    public static SaveExportPathDecision Evaluate(
        string? path,
        string? activeDocumentDirectory,
        bool overwrite,
        Func<string, bool>? fileExists = null,
        string? activeDocumentPath = null,
        ProtectedPathStance stance = ProtectedPathStance.FailClosed)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return SaveExportPathDecision.Refuse(
                SaveExportPathVerdict.Malformed,
                $"{ToolName}: the target path is empty.",
                Advice("Pass an absolute 'path' that includes a file name and a supported extension", activeDocumentDirectory));
        }

        // This check runs on the raw string, before GetFullPath, because normalising would fold
        // `..` away and hide where the file lands.
        if (ContainsTraversalSegment(path))
        {
            return SaveExportPathDecision.Refuse(
                SaveExportPathVerdict.TraversalSegment,
                $"{ToolName}: '{path}' contains a '..' path segment. Relative traversal is not allowed for " +
                "export targets because it hides where the file actually lands.",
                Advice("Pass the fully resolved absolute path instead (no '..' segments)", activeDocumentDirectory));
        }

        // `C:foo.sldprt` and `\foo.sldprt` are neither relative nor absolute: they resolve against
        // the process's current directory or drive, so they are refused before anything else.
        if (!WindowsPath.IsPathFullyQualified(path))
        {
            return SaveExportPathDecision.Refuse(
                SaveExportPathVerdict.Malformed,
                $"{ToolName}: '{path}' is not fully qualified, so where it lands depends on whichever " +
                "folder SolidWorks happens to be running from rather than on anything that was chosen.",
                Advice("Pass the whole path, starting at a drive letter or a UNC share", activeDocumentDirectory));
        }

        string full;
        try
        {
            // GetFullPath can throw on invalid characters or an unsupported format. Any such
            // failure is reported as Malformed rather than passed on.
            full = WindowsPath.GetFullPath(path);
        }
        catch (Exception ex)
        {
            return SaveExportPathDecision.Refuse(
                SaveExportPathVerdict.Malformed,
                $"{ToolName}: '{path}' is not a usable file path — {ex.Message}.",
                Advice("Pass a plain absolute path with a valid drive and file name", activeDocumentDirectory));
        }

        // Locations the organisation protects come first.
        string? refusal = ProtectedPathGuard.RefusalForPath(full, stance);
        if (refusal is not null)
        {
            return SaveExportPathDecision.Refuse(
                SaveExportPathVerdict.ProtectedByOrganisation,
                refusal,
                "Ask an organisation administrator to approve the change, or work on a document outside the protected paths.");
        }

        // Then system folders and other accounts' profiles.
        string? foreignOwner = ForeignOwnerOf(full, activeDocumentDirectory);
        if (foreignOwner is not null)
        {
            return SaveExportPathDecision.Refuse(
                SaveExportPathVerdict.ProtectedLocation,
                $"{ToolName} refuses to write '{full}' — it is inside '{foreignOwner}', which belongs " +
                "to Windows or to another account rather than to the signed-in user.",
                Advice(
                    "Write where the signed-in user already owns files — the model's own folder, " +
                    "their Documents or Desktop, or one of their project folders",
                    activeDocumentDirectory));
        }

        // A drive root is no one's folder to save into.
        if (IsAtADriveRoot(full))
        {
            return SaveExportPathDecision.Refuse(
                SaveExportPathVerdict.ProtectedLocation,
                $"{ToolName} refuses to write '{full}' — it would land directly in the root of the drive, " +
                "where Windows blocks most writes and no model belongs.",
                Advice("Name a folder to write into", activeDocumentDirectory));
        }

        // Confinement, when the operator has set one.
        ConfinementReading confinement = ConfinementSetting();
        // A failed read refuses every write instead of falling back to allowing all paths.
        if (!confinement.Readable)
        {
            // An unreadable confinement is treated as a confinement, not as its absence.
            return SaveExportPathDecision.Refuse(
                SaveExportPathVerdict.ConfinementUnreadable,
                $"{ToolName} refuses to write '{full}' — it could not read {ConfinementEnvVar}, " +
                "so it cannot tell whether this install confines writes at all. An unreadable " +
                "confinement is treated as a confinement, not as its absence.",
                "Report this to whoever configured the install; it is an environment fault, not a bad path.");
        }

        IReadOnlyList<string> roots = ConfinedRoots(activeDocumentDirectory);
        // An empty list means no confinement, so any path that passed the earlier checks may be
        // written.
        if (roots.Count > 0 && !IsWithinAny(full, roots))
        {
            return SaveExportPathDecision.Refuse(
                SaveExportPathVerdict.OutsideAllowedRoots,
                $"{ToolName} refuses to write '{full}' — this install sets {ConfinementEnvVar}, which " +
                $"confines writes to: {DescribeRoots(roots)}.",
                Advice("Re-run with a path under one of those roots", activeDocumentDirectory));
        }

        bool exists;
        try
        {
            // The injected probe, when given, takes the place of the disk check entirely.
            exists = fileExists is not null ? fileExists(full) : File.Exists(full);
        }
        catch (Exception ex)
        {
            // When existence cannot be probed, only an allowed overwrite or the active document
            // itself may proceed.
            if (overwrite || DocumentPath.Same(full, activeDocumentPath))
            {
                return SaveExportPathDecision.Allow();
            }

            return SaveExportPathDecision.Refuse(
                SaveExportPathVerdict.ExistenceUnreadable,
                $"{ToolName} could not tell whether '{full}' already exists " +
                $"({ex.GetType().Name}), so it will not write over what might be there.",
                "Pass overwrite=true if replacing it is what you meant, or choose a different file name.");
        }

        // An existing file that is the active document may always be replaced, which lets a plain
        // save of the open model pass.
        if (exists && !overwrite && !DocumentPath.Same(full, activeDocumentPath))
        {
            return SaveExportPathDecision.Refuse(
                SaveExportPathVerdict.ExistingFileNoOverwrite,
                $"{ToolName} refuses to overwrite the existing file '{full}'.",
                "Pass overwrite=true to replace it, or choose a different file name.");
        }

        return SaveExportPathDecision.Allow();
    }

    /// <summary>
    /// The folders this machine will accept a write into, most conventional first: the active
    /// document's own folder, then the signed-in user's <c>Documents</c>, then their
    /// <c>Desktop</c>. Empty entries are removed and duplicates collapsed.
    /// </summary>
    public static IReadOnlyList<string> WritableRoots(string? activeDocumentDirectory)
    {
        var roots = new List<string>();
        // Adding in this order fixes the order in which the roots are listed. AddRoot drops a
        // later duplicate, so the earlier position is the one kept.
        AddRoot(roots, activeDocumentDirectory);
        AddRoot(roots, SafeFolder(Environment.SpecialFolder.MyDocuments));
        AddRoot(roots, SafeFolder(Environment.SpecialFolder.DesktopDirectory));
        return roots;
    }

    /// <summary>
    /// The folders a <b>confined</b> write is allowed to land in: the operator's
    /// <see cref="ConfinementEnvVar"/> list, plus the active document's own folder. Empty when no
    /// confinement is configured.
    /// </summary>
    public static IReadOnlyList<string> ConfinedRoots(string? activeDocumentDirectory)
    {
        var roots = new List<string>();
        foreach (string fromEnv in ConfinementRootsFromEnvironment())
        {
            AddRoot(roots, fromEnv);
        }

        // When no operator roots survive normalisation, no confinement applies. The active folder
        // is added only afterwards, so that it alone never creates a confinement.
        if (roots.Count == 0)
        {
            return Array.Empty<string>();
        }

        // A session must always be able to save the document it is working on.
        AddRoot(roots, activeDocumentDirectory);
        return roots;
    }

    private static void AddRoot(List<string> roots, string? candidate)
    {
        string? normalised = NormalizeRoot(candidate);
        if (normalised is null)
        {
            return;
        }

        // This is a linear scan. The lists hold only a few roots, and case is ignored when
        // matching.
        foreach (string existing in roots)
        {
            if (string.Equals(existing, normalised, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        roots.Add(normalised);
    }

    /// <summary>
    /// Read <see cref="ConfinementEnvVar"/>, keeping apart whether it could be read at all and
    /// what it holds.
    /// </summary>
    private static ConfinementReading ConfinementSetting()
    {
        try
        {
            return new ConfinementReading(true, Environment.GetEnvironmentVariable(ConfinementEnvVar));
        }
        catch (Exception)
        {
            return new ConfinementReading(false, null);
        }
    }

    private static IEnumerable<string> ConfinementRootsFromEnvironment()
    {
        // This reads the variable a second time. If that read fails, it yields no roots, just as
        // an unset variable would.
        string raw = ConfinementSetting().Raw ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            yield break;
        }

        // Entries are split on the platform path separator, which is ';' on Windows. Surrounding
        // spaces and quotes are removed, and blank entries are skipped, so `"C:\A"; ;D:\B` yields
        // two roots.
        foreach (string part in raw.Split(WindowsPath.PathSeparator))
        {
            string trimmed = part.Trim().Trim('\"');
            if (trimmed.Length > 0)
            {
                yield return trimmed;
            }
        }
    }

    /// <summary>
    /// The folder that owns <paramref name="full"/>, named for the refusal's detail string, or
    /// <see langword="null"/> when writing there is allowed. System folders always refuse; the
    /// active document's own folder is exempt from the other-profile test.
    /// </summary>
    private static string? ForeignOwnerOf(string full, string? activeDocumentDirectory)
    {
        // A match here returns at once, so a path under Windows or Program Files is refused even
        // if the open model lives there.
        foreach (string reserved in ReservedRoots())
        {
            if (IsWithin(full, reserved))
            {
                return reserved;
            }
        }

        // The reserved system roots have already been checked, so the active-document exemption
        // covers only the other-profile test and never a system folder.
        if (NormalizeRoot(activeDocumentDirectory) is { } activeFolder && IsWithin(full, activeFolder))
        {
            return null;
        }

        return ForeignProfileFolderContaining(full);
    }

    /// <summary>
    /// Every folder that belongs to Windows or to installed programs rather than to the caller.
    /// </summary>
    private static IEnumerable<string> ReservedRoots()
    {
        Environment.SpecialFolder[] reservedSpecialFolders =
        {
            Environment.SpecialFolder.Windows,
            Environment.SpecialFolder.System,
            Environment.SpecialFolder.SystemX86,
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.CommonApplicationData,
        };

        foreach (Environment.SpecialFolder folder in reservedSpecialFolders)
        {
            if (NormalizeRoot(SafeFolder(folder)) is { } root)
            {
                yield return root;
            }
        }
    }

    /// <summary>
    /// The profile folder that contains <paramref name="full"/> when it is <b>somebody else's</b>
    /// (including <c>C:\Users\Public</c>), or <see langword="null"/> when the path is under the
    /// caller's own profile or outside the profiles folder altogether.
    /// </summary>
    private static string? ForeignProfileFolderContaining(string full)
    {
        string? ownProfile = NormalizeRoot(SafeFolder(Environment.SpecialFolder.UserProfile));
        if (ownProfile is null)
        {
            return null;
        }

        // The profiles folder is taken to be the parent of the caller's own profile. Without a
        // parent there is nothing to compare against, so the test does not refuse.
        if (NormalizeRoot(WindowsPath.GetDirectoryName(ownProfile)) is not { } profileParent)
        {
            return null;
        }

        // A path outside the profiles folder is not this test's concern. The caller's own profile
        // is always allowed here, even though its parent folder is shared.
        if (!IsWithin(full, profileParent) || IsWithin(full, ownProfile))
        {
            return null;
        }

        // The profiles folder itself belongs to no single user.
        if (full.Length <= profileParent.Length)
        {
            return profileParent;
        }

        // Skips the separator after the profiles folder. With profileParent `C:\Users` and full
        // `C:\Users\alice\x.step`, rest is `alice\x.step`, the first component is `alice`, and the
        // owner named is `C:\Users\alice`.
        string rest = full.Substring(profileParent.Length + 1);
        string firstComponent = rest.Split(WindowsPath.DirectorySeparatorChar, WindowsPath.AltDirectorySeparatorChar)[0];
        return firstComponent.Length == 0 ? profileParent : WindowsPath.Combine(profileParent, firstComponent);
    }

    /// <summary>
    /// <c>true</c> only when <paramref name="full"/> sits directly in a drive root, not when it
    /// merely lies deeper on that drive.
    /// </summary>
    private static bool IsAtADriveRoot(string full)
    {
        string? root = WindowsPath.GetPathRoot(full);
        // Only a three-character `X:\` root counts as a drive root here. UNC roots fail this test
        // and are never refused by it.
        if (string.IsNullOrEmpty(root) || root.Length != 3 || root[1] != WindowsPath.VolumeSeparatorChar)
        {
            return false;
        }

        string? directory = WindowsPath.GetDirectoryName(full);
        // A null directory means full is itself a root. Otherwise the parent is compared with the
        // root, with separators trimmed from both, so `C:\a.step` is refused and `C:\Work\a.step`
        // is not.
        return string.IsNullOrEmpty(directory)
            || string.Equals(
                directory.TrimEnd(WindowsPath.DirectorySeparatorChar),
                root.TrimEnd(WindowsPath.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A special folder that cannot be resolved is simply not in the set.
    /// </summary>
    private static string? SafeFolder(Environment.SpecialFolder folder)
    {
        try
        {
            return Environment.GetFolderPath(folder);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// <c>true</c> when any path segment is exactly <c>..</c>. Checked on the supplied string's
    /// own segments, not on the normalised form, because normalisation would make traversal
    /// invisible.
    /// </summary>
    public static bool ContainsTraversalSegment(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return false;
        }

        foreach (string segment in path.Split(
                 new[] { WindowsPath.DirectorySeparatorChar, WindowsPath.AltDirectorySeparatorChar }))
        {
            if (segment == "..")
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsWithinAny(string fullPath, IReadOnlyList<string> roots)
    {
        foreach (string root in roots)
        {
            if (IsWithin(fullPath, root))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsWithin(string fullPath, string root)
    {
        if (string.IsNullOrEmpty(root))
        {
            return false;
        }

        // The root folder itself counts as within it. Comparison is ordinal and case-insensitive,
        // to match Windows path rules.
        if (string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The separator is appended so that a root `C:\Work` does not match a sibling
        // `C:\Workshop\a.step`. Roots are stored without a trailing separator, so this gives
        // exactly one.
        return fullPath.StartsWith(root + WindowsPath.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static string? NormalizeRoot(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            string full = WindowsPath.GetFullPath(raw.Trim().Trim('\"'));

            // A drive root as a "root" would allow every path on that drive.
            if (string.Equals(WindowsPath.GetPathRoot(full), full, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Trailing separators are stripped so that IsWithin and the duplicate check in AddRoot
            // compare one canonical form.
            string trimmed = full.TrimEnd(WindowsPath.DirectorySeparatorChar, WindowsPath.AltDirectorySeparatorChar);
            return trimmed.Length == 0 ? null : trimmed;
        }
        catch
        {
            return null;
        }
    }

    private static string DescribeRoots(IReadOnlyList<string> roots) =>
        roots.Count == 0 ? "(none resolved)" : string.Join(", ", roots);

    private static string Advice(string instruction, string? activeDocumentDirectory) =>
        instruction + ", e.g. path='" + SampleRoot(activeDocumentDirectory) + "\\bracket.step'.";

    /// <summary>
    /// A sensible example root, for the refusal's advice: the active document's own folder when
    /// there is one, otherwise the signed-in user's <b>Documents</b>.
    /// </summary>
    private static string SampleRoot(string? activeDocumentDirectory)
    {
        if (NormalizeRoot(activeDocumentDirectory) is { } active)
        {
            return active;
        }

        // This literal is used only as display text in advice, and only when no folder resolves.
        return NormalizeRoot(SafeFolder(Environment.SpecialFolder.MyDocuments))
            ?? @"C:\Users\<you>\Documents";
    }

    private readonly record struct ConfinementReading(bool Readable, string? Raw);
}
