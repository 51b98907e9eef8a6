using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.MacroGeneration
{
    /// <summary>
    /// Service for managing user-generated macros
    /// </summary>
    public class MacroStorageService
    {
        private readonly string _userMacroDirectory;
        private readonly Action<string, string, Encoding> _writeAllText;
        private readonly object _lockObject = new();

        /// <summary>
        /// The system ANSI code page (CP_ACP). Generated .swb files are written in it,
        /// falling back to UTF-8 when it cannot be resolved.
        /// </summary>
        private const int SystemAnsiCodePage = 0;

        /// <summary>
        /// The encoding is resolved once per process, on first use of the class. Every later .swb
        /// write uses the same value.
        /// </summary>
        private static readonly Encoding SwbEncoding = ResolveSwbEncoding();

        private static Encoding ResolveSwbEncoding()
        {
            // The code-page provider is registered so the system ANSI code page
            // can be resolved; if it is rejected, the lookup below decides.
            try
            {
                // Code pages other than the built-in Unicode ones can only be resolved on .NET
                // once this provider is registered. Without it, code page 0 falls through to the
                // catch below.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            }
            catch (ArgumentException ex)
            {
                Logger.Warn(
                    "[Macro] the code-page provider was rejected, so .swb files fall back to UTF-8: "
                    + ex.Message);
            }

            try
            {
                return Encoding.GetEncoding(SystemAnsiCodePage);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
            {
                Logger.Warn(
                    "[Macro] the system ANSI code page is unavailable, so .swb files fall back to UTF-8: "
                    + ex.Message);
                // The UTF-8 fallback writes no byte-order mark.
                return new UTF8Encoding(false);
            }
        }

        // VBComponents.Add type for a standard module.
        private const int StandardVbaModule = 1;

        private const string TimestampFormat = "yyyyMMdd_HHmmss";

        public class MacroSaveResult
        {
            public required string MacroPath { get; init; }
            public required string FileType { get; init; }
            public string? Diagnostics { get; init; }

            /// <summary>
            /// Path of the per-macro error sidecar the .swb wrapper writes when
            /// its Err handler runs (null when no wrapper writes one, e.g. for a .swp).
            /// </summary>
            public string? ErrorSidecarPath { get; init; }
        }

        public MacroStorageService()
            : this(GetUserMacroDirectory())
        {
        }

        public MacroStorageService(string customDirectory)
            : this(customDirectory, File.WriteAllText)
        {
        }

        /// <summary>
        /// Test seam: the file write is injected so the disk-full failure is
        /// reproducible without a real full disk.
        /// </summary>
        internal MacroStorageService(string customDirectory, Action<string, string, Encoding> writeAllText)
        {
            _userMacroDirectory = customDirectory;
            _writeAllText = writeAllText;
            // The constructor throws if the folder cannot be created, so an instance always starts
            // with its folder in place.
            EnsureDirectoryExists();
        }

        /// <summary>
        /// The user-facing failure reported when an .swb save hits a full disk.
        /// It names the drive to free and states that nothing ran.
        /// </summary>
        internal static string DiskFullMessage(string directory)
        {
            return $"The drive that holds '{directory}' is full, so the macro could not be written " +
                   "and nothing ran. Free space on that drive and try again.";
        }

        private static string GetUserMacroDirectory()
        {
            // One per-user folder under the add-in's macro cache directory.
            return Path.Combine(DynamicContext.CacheFileIo.VellafenCacheDir("macros"), Environment.UserName);
        }

        private void EnsureDirectoryExists()
        {
            try
            {
                if (!Directory.Exists(_userMacroDirectory))
                {
                    Directory.CreateDirectory(_userMacroDirectory);
                    Logger.Info($"Created macro directory: {_userMacroDirectory}");
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to create macro directory: {_userMacroDirectory}", ex);
                throw;
            }
        }

        /// <summary>
        /// Saves a VBA macro using SolidWorks VBA automation (VBProject → VBComponents → SaveAs SWP),
        /// falling back to a .swb file.
        /// </summary>
        public MacroSaveResult SaveGeneratedMacroWithVbaApi(SolidWorks.Interop.sldworks.SldWorks swApp, string vbaCode, string? macroName = null)
        {
            if (string.IsNullOrWhiteSpace(vbaCode))
            {
                throw new ArgumentException("VBA code cannot be empty", nameof(vbaCode));
            }

            // The lock keeps concurrent saves on one instance in sequence. Each save adds a module
            // to the shared VBA project and writes into the same folder.
            lock (_lockObject)
            {
                string? diagnostics = null;
                try
                {
                    // If this throws instead of returning false, the exception text becomes the
                    // diagnostics and the .swb fallback still runs.
                    if (TrySaveGeneratedMacroAsSwp(swApp, vbaCode, macroName, out var swpPath, out diagnostics))
                    {
                        var swpMsg = VellafenRuntimeMode.KeepMacroArtifacts
                            ? $"Saved generated macro as .swp to: {swpPath}"
                            : "Saved generated macro as .swp.";
                        Vellafen.AddIn.Utils.Logger.Info(swpMsg);
                        // The null-forgiving operator rests on TrySaveGeneratedMacroAsSwp's
                        // NotNullWhen(true) contract.
                        return new MacroSaveResult { MacroPath = swpPath!, FileType = "swp", Diagnostics = diagnostics };
                    }
                }
                catch (Exception ex)
                {
                    diagnostics = $"VBA automation .swp save failed: {ex.Message}";
                    Vellafen.AddIn.Utils.Logger.Warn(diagnostics);
                }

                // Fallback: .swb.
                var swb = SaveGeneratedMacroAsSwb(vbaCode, macroName);
                var swbMsg = VellafenRuntimeMode.KeepMacroArtifacts
                    ? $"Saved generated macro as .swb to: {swb.MacroPath} (fallback). Diagnostics: {diagnostics ?? "n/a"}"
                    : $"Saved generated macro as .swb fallback. Diagnostics: {diagnostics ?? "n/a"}";
                Vellafen.AddIn.Utils.Logger.Info(swbMsg);
                return new MacroSaveResult
                {
                    MacroPath = swb.MacroPath,
                    FileType = swb.FileType,
                    Diagnostics = diagnostics,
                    ErrorSidecarPath = swb.ErrorSidecarPath,
                };
            }
        }

        /// <summary>
        /// Saves a generated VBA script as a .swb file and returns its path.
        /// </summary>
        public string SaveGeneratedMacro(string vbaCode, string? macroName = null)
        {
            return SaveGeneratedMacroAsSwb(vbaCode, macroName).MacroPath;
        }

        /// <summary>
        /// Saves a generated VBA script as a Standard Module-only .swb file.
        /// </summary>
        /// <param name="macroName">
        /// Logical macro name; it is sanitised and used as the file-name stem.
        /// The final on-disk filename is "&lt;stem&gt;_&lt;timestamp&gt;_&lt;guid-prefix&gt;.swb".
        /// </param>
        /// <remarks>
        /// <para>
        /// File format: plain Standard Module only VBA script (no class modules, no forms, no VERSION banner).
        /// Unless the code still defines Sub Main, a wrapper Sub Main is placed in front of it that
        /// calls the renamed Main (else the first procedure) and writes any run-time error to a sidecar file.
        /// </para>
        /// </remarks>
        private MacroSaveResult SaveGeneratedMacroAsSwb(string vbaCode, string? macroName = null)
        {
            // The invariant culture keeps the stamp in ASCII digits whatever the user locale. The
            // 8 hex characters from a new GUID keep two saves within the same second apart. A name
            // looks like "<stem>_yyyyMMdd_HHmmss_<8 hex>.swb".
            var timestamp = DateTime.Now.ToString(TimestampFormat, CultureInfo.InvariantCulture);
            var guid = Guid.NewGuid().ToString("N").Substring(0, 8);
            var baseFileName = string.IsNullOrWhiteSpace(macroName) ? "GeneratedMacro" : SanitizeFileName(macroName);

            var fileName = $"{baseFileName}_{timestamp}_{guid}.swb";
            var fullPath = Path.Combine(_userMacroDirectory, fileName);

            // Clear a stale error sidecar for this path so it is not misattributed
            // to the macro that's being created now.
            var errorMarkerPath = fullPath + ".error.txt";
            // The path contains a new GUID prefix, so a stale sidecar here is unlikely. A delete
            // failure is only logged and the save goes on.
            try
            {
                if (File.Exists(errorMarkerPath))
                {
                    File.Delete(errorMarkerPath);
                }
            }
            catch (Exception ex)
            {
                // Best effort cleanup.
                Logger.Warn($"Could not clear stale error sidecar '{errorMarkerPath}': {ex.Message}");
            }

            // Guarantee `Option Explicit`, then sanitise host-incompatible constructs
            // produced by the LLM generator.
            var normalized = EnsureOptionExplicit(vbaCode);
            normalized = NormalizeGeneratedVbaForSwb(normalized);

            // If the code still defines Sub Main, the wrapper is left out, since it
            // would declare a second Main.
            var procToCall = Regex.IsMatch(normalized, @"\bSub\s+VellafenMacroBody\s*\(\s*\)", RegexOptions.IgnoreCase)
                ? "VellafenMacroBody"
                : ExtractFirstProcedureNameFromCode(normalized);
            var wrapper = BuildSwbWrapperModule(procToCall, errorMarkerPath);
            // Step 2 of the normalisation already renamed every line-start Sub Main to
            // VellafenMacroBody, so this only matches a Main that the rename did not reach. When it
            // matches, the wrapper is left out so the module does not declare Main twice.
            var hasMain = Regex.IsMatch(
                normalized,
                @"\bSub\s+Main\s*\(\s*\)",
                RegexOptions.IgnoreCase);
            
            var sb = new StringBuilder();
            if (!hasMain)
            {
                sb.AppendLine(wrapper.TrimEnd());
                sb.AppendLine(); // blank line before the generated code.
            }

            // Strip the Attribute VB_Name lines before writing the .swb file.
            sb.AppendLine(RemoveBasAttributeLines(normalized).TrimStart());

            // Normalize newlines to CRLF for VBA editor compatibility
            var content = sb.ToString()
                .Replace("\r\n", "\n")
                .Replace("\r", "\n")
                .Replace("\n", "\r\n");

            // Write as pure Standard Module .swb.
            WriteWhole(fullPath, content);

            // A sidecar can exist only when the wrapper was written, because only the wrapper's EH
            // handler writes it. Without the wrapper the result reports no sidecar path.
            var hasSidecar = !hasMain;
            return new MacroSaveResult
            {
                MacroPath = fullPath,
                FileType = "swb",
                // Path the wrapper writes when its Err handler runs.
                ErrorSidecarPath = hasSidecar ? errorMarkerPath : null,
            };
        }

        /// <summary>
        /// Writes the file to a temporary ".partial" file and then moves it over the
        /// target, so a failed write never leaves a truncated macro behind.
        /// A full disk is reported with <see cref="DiskFullMessage"/>.
        /// </summary>
        private void WriteWhole(string filePath, string contents)
        {
            var tempPath = filePath + ".partial";
            try
            {
                _writeAllText(tempPath, contents, SwbEncoding);
                // The .partial file replaces any existing target in a single move. A reader of
                // filePath therefore sees either the old file or the complete new one.
                File.Move(tempPath, filePath, overwrite: true);
            }
            catch (IOException ex)
            {
                // Never leave a .partial behind.
                try
                {
                    File.Delete(tempPath);
                }
                catch (Exception cleanupEx)
                {
                    Logger.Warn($"Could not remove the partial macro '{tempPath}': {cleanupEx.Message}");
                }

                // Only a full disk gets the user-facing message. Any other IOException is rethrown
                // unchanged after the .partial file is cleaned up.
                if (Win32IoFailure.IsDiskFull(ex))
                {
                    throw new IOException(DiskFullMessage(_userMacroDirectory), ex);
                }

                throw;
            }
        }

        private static string NormalizeGeneratedVbaForSwb(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return code;
            }

            // 1. Remove Option Explicit
            code = Regex.Replace(code, @"^\s*Option\s+Explicit\s*$", "", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            // This catches an Option Explicit followed by a newline that sits anywhere, not only
            // on a line of its own. Any copy left inside the body would follow procedures, which
            // VBA does not accept.
            code = Regex.Replace(code, @"Option\s+Explicit\s*\r?\n", "", RegexOptions.IgnoreCase);

            // 2. Rename the main routine so the wrapper's Main can call it.
            code = Regex.Replace(code, @"(?m)^[ \t]*(?:Public\s+|Private\s+)?Sub\s+Main\s*\(\s*\)", "Sub VellafenMacroBody()", RegexOptions.IgnoreCase);
            
            // 3. Replace the API connection method with standard .swb method
            code = Regex.Replace(code,
                @"Set\s+swApp\s*=\s*CreateObject\(\s*""SldWorks\.Application""\s*\)",
                "Set swApp = Application.SldWorks",
                RegexOptions.IgnoreCase);
            code = Regex.Replace(code,
                @"Set\s+swApp\s*=\s*GetObject\(\s*""\s*""\s*,\s*""SldWorks\.Application""\s*\)",
                "Set swApp = Application.SldWorks",
                RegexOptions.IgnoreCase);

            // 4. Replace the swDocXXX constants with their numbers.
            code = Regex.Replace(code, @"\bswDocPART\b", "1", RegexOptions.IgnoreCase);
            code = Regex.Replace(code, @"\bswDocASSEMBLY\b", "2", RegexOptions.IgnoreCase);
            code = Regex.Replace(code, @"\bswDocDRAWING\b", "3", RegexOptions.IgnoreCase);

            // 5. Handle duplicate variable declarations
            string[] lines = code.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);

            var declaredVars = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var processedLines = new List<string>();
            bool inSubOrFunction = false;

            foreach (var line in lines)
            {
                var trimmed = line.Trim();

                // Each procedure header starts a fresh set of names, so the same variable may be
                // declared once per procedure. Module-level Dim lines fall outside any procedure
                // and are never filtered.
                if (Regex.IsMatch(trimmed, @"^\s*(Sub|Function|Property)\s+\w+", RegexOptions.IgnoreCase))
                {
                    inSubOrFunction = true;
                    declaredVars.Clear();
                    processedLines.Add(line);
                    continue;
                }

                if (Regex.IsMatch(trimmed, @"^\s*End\s+(Sub|Function|Property)", RegexOptions.IgnoreCase))
                {
                    inSubOrFunction = false;
                    processedLines.Add(line);
                    continue;
                }

                // A Dim line is dropped only when every name it declares was already seen in this
                // procedure. If it has at least one new name, the whole line is kept, repeated
                // names included. For example, after "Dim a, b", the line "Dim b" is removed, but
                // "Dim b, c" stays as it is.
                if (inSubOrFunction && Regex.IsMatch(trimmed, @"^\s*Dim\s+", RegexOptions.IgnoreCase))
                {
                    var varNames = new List<string>();
                    // Group 1 holds the first name and group 2 collects one capture per further
                    // comma-separated name. Type clauses are matched but not recorded, so "Dim x
                    // As Long" and "Dim x As Double" count as the same name.
                    var dimMatch = Regex.Match(trimmed,
                        @"Dim\s+(\w+)(?:\s+As\s+[^,\s]+)?(?:\s*,\s*(\w+)(?:\s+As\s+[^,\s]+)?)*",
                        RegexOptions.IgnoreCase);
                    if (dimMatch.Success)
                    {
                        // The first variable name
                        if (dimMatch.Groups[1].Success)
                        {
                            varNames.Add(dimMatch.Groups[1].Value.Trim());
                        }
                        // The remaining variable names (separated by commas)
                        if (dimMatch.Groups[2].Captures.Count > 0)
                        {
                            foreach (Capture cap in dimMatch.Groups[2].Captures)
                            {
                                varNames.Add(cap.Value.Trim());
                            }
                        }

                        bool hasNewVars = false;
                        var newVars = new List<string>();
                        foreach (var varName in varNames)
                        {
                            if (!declaredVars.Contains(varName))
                            {
                                declaredVars.Add(varName);
                                hasNewVars = true;
                                newVars.Add(varName);
                            }
                        }

                        if (!hasNewVars)
                        {
                            continue;
                        }

                        processedLines.Add(line);
                        continue;
                    }
                }

                processedLines.Add(line);
            }

            // Lines are rejoined with CRLF and the result is trimmed. A file whose last lines were
            // blank therefore loses them.
            code = string.Join("\r\n", processedLines);
            return code.Trim();
        }

        /// <summary>Insert Option Explicit at the beginning if it is not already present.</summary>
        private static string EnsureOptionExplicit(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
            {
                return "Option Explicit\r\n";
            }

            // Any occurrence counts, even one inside a comment or a string, so in that case
            // nothing is inserted.
            if (code.IndexOf("Option Explicit", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return code;
            }

            return $"Option Explicit\r\n\r\n{code}";
        }

        /// <summary>
        /// Removes the Attribute VB_Name lines from the body when creating a .swb.
        /// </summary>
        private static string RemoveBasAttributeLines(string code)
        {
            if (string.IsNullOrEmpty(code))
            {
                return code;
            }

            var lines = code.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            var filtered = new List<string>(lines.Length);
            foreach (var line in lines)
            {
                // "Attribute VB_Name" lines are removed.
                if (line.TrimStart().StartsWith("Attribute VB_Name", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                filtered.Add(line);
            }
            return string.Join("\r\n", filtered);
        }

        private static string? ExtractFirstProcedureNameFromCode(string vbaCode)
        {
            if (string.IsNullOrWhiteSpace(vbaCode))
            {
                return null;
            }

            // Find the first parameterless Sub: "Sub <Name> ()" or "Sub <Name> (    )"
            var match = Regex.Match(
                vbaCode,
                @"\bSub\s+(\w+)\s*\(\s*\)",
                RegexOptions.IgnoreCase);

            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            // With parameters but also fallback matching the Sub name
            match = Regex.Match(
                vbaCode,
                @"\bSub\s+(\w+)\s*\(",
                RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            // Fallback: Select the first Sub or Function name
            match = Regex.Match(
                vbaCode,
                @"\b(?:Sub|Function)\s+(\w+)\s*\(",
                RegexOptions.IgnoreCase);
            if (match.Success)
            {
                return match.Groups[1].Value;
            }

            return null;
        }
        
        private static string BuildSwbWrapperModule(string? procToCall, string errorSidecarPath)
        {
            // Escape for VBA string literal (double-up double quotes)
            var escaped = (errorSidecarPath ?? string.Empty)
                .Replace("\"", "\"\"");

            var sb = new StringBuilder();
            sb.AppendLine("Option Explicit");
            sb.AppendLine();
            sb.AppendLine("Sub Main()");
            sb.AppendLine("    On Error GoTo EH");
            // With no procedure name, or one equal to Main (compared ignoring case), the wrapper's
            // Main calls nothing and just exits. That avoids Main calling itself.
            if (!string.IsNullOrWhiteSpace(procToCall) &&
                !procToCall.Equals("Main", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine($"    {procToCall}");
            }
            sb.AppendLine("    Exit Sub");
            sb.AppendLine("EH:");
            sb.AppendLine("    ' Capture error details first -- any subsequent operation that raises will");
            sb.AppendLine("    ' overwrite Err, so we snapshot what we need before touching the file system.");
            sb.AppendLine("    Dim vellafenErrNum As Long");
            sb.AppendLine("    Dim vellafenErrDesc As String");
            sb.AppendLine("    Dim vellafenErrSource As String");
            // The Err values are copied before On Error Resume Next, because that statement clears
            // Err.
            sb.AppendLine("    vellafenErrNum = Err.Number");
            sb.AppendLine("    vellafenErrDesc = Err.Description");
            sb.AppendLine("    vellafenErrSource = Err.Source");
            sb.AppendLine("    ' Suppress further errors while writing the sidecar (e.g. path unwritable).");
            sb.AppendLine("    ' We deliberately do NOT call MsgBox: a modal dialog would block RunMacro2,");
            sb.AppendLine("    ' freeze the host, and on dismissal make VBA exit cleanly so the host would");
            sb.AppendLine("    ' wrongly see the run as \"successful\".");
            // Errors are silenced from here on, so a failed Open or Print leaves no sidecar and
            // raises nothing. The run then looks like a success.
            sb.AppendLine("    On Error Resume Next");
            sb.AppendLine("    Dim vellafenFh As Integer");
            sb.AppendLine("    vellafenFh = FreeFile");
            sb.AppendLine($"    Open \"{escaped}\" For Output As #vellafenFh");
            sb.AppendLine("    Print #vellafenFh, \"number=\" & vellafenErrNum");
            sb.AppendLine("    Print #vellafenFh, \"source=\" & vellafenErrSource");
            sb.AppendLine("    Print #vellafenFh, \"description=\" & vellafenErrDesc");
            sb.AppendLine("    Close #vellafenFh");
            sb.AppendLine("    ' End cleanly -- no MsgBox, no re-raise. The host detects failure via the");
            sb.AppendLine("    ' sidecar file's presence and reports the real VBA error to the agent.");
            sb.AppendLine("End Sub");
            return sb.ToString();
        }

        /// <summary>
        /// swpPath is non-null only when this returns true, as NotNullWhen promises the caller. On
        /// every false path it is reset to null.
        /// </summary>
        private bool TrySaveGeneratedMacroAsSwp(SolidWorks.Interop.sldworks.SldWorks swApp, string vbaCode, string? macroName, [NotNullWhen(true)] out string? swpPath, out string? diagnostics)
        {
            swpPath = null;
            diagnostics = null;

            if (swApp is null)
            {
                diagnostics = "SolidWorks app is null; cannot access VBA automation.";
                return false;
            }

            dynamic? components = null;
            dynamic? comp = null;
            try
            {
                // Resolve the VBA automation object exposed by the host.
                dynamic? vba = VbaAutomationEntryPoint.Resolve(swApp, (spelling, ex)
                    => Logger.Debug(VbaAutomationEntryPoint.UnexposedMessage(spelling, ex)));
                if (vba is null)
                {
                    diagnostics = "Could not obtain VBA automation object from SolidWorks (GetVBA/GetVBAEditor not available).";
                    return false;
                }

                // Timestamped filename
                var timestamp = DateTime.Now.ToString(TimestampFormat, CultureInfo.InvariantCulture);
                var guid = Guid.NewGuid().ToString("N").Substring(0, 8);
                var baseFileName = string.IsNullOrWhiteSpace(macroName) ? "GeneratedMacro" : SanitizeFileName(macroName);
                var swpFileName = $"{baseFileName}_{timestamp}_{guid}.swp";
                // The path is set before the save is attempted. Every failure branch further down
                // resets it.
                swpPath = Path.Combine(_userMacroDirectory, swpFileName);

                dynamic? vbproj = null;
                try
                {
                    // ActiveVBProject: active VBA project
                    vbproj = vba.ActiveVBProject;
                }
                catch (Exception activeEx)
                {
                    Logger.Debug($"MacroStorageService: ActiveVBProject is not exposed ({activeEx.GetType().Name}); trying VBProject.");
                }

                try
                {
                    if (vbproj == null)
                    {
                        // VBProject: VBA project in current editor session
                        vbproj = vba.VBProject;
                    }
                }
                catch (Exception projectEx)
                {
                    Logger.Debug($"MacroStorageService: VBProject is not exposed either ({projectEx.GetType().Name}); the .swp cannot be written.");
                }

                if (vbproj == null)
                {
                    diagnostics = "VBA automation object found, but no VBProject exposed.";
                    return false;
                }

                // VBComponents: VBA modules in current project
                components = vbproj.VBComponents;
                if (components == null)
                {
                    diagnostics = "VBProject.VBComponents is null; cannot inject code.";
                    return false;
                }

                // Add Standard Module (type 1)
                comp = components.Add(StandardVbaModule);
                dynamic codeMod = comp.CodeModule;

                // Wrap in a callable procedure when the input is a bare script.
                var wrapped = WrapVbaCode(vbaCode);

                // Clear any default content (if VBProject created a blank module).
                int lines = 0;
                // If CountOfLines cannot be read, the module is treated as empty and nothing is
                // deleted.
                try { lines = codeMod.CountOfLines; } catch { lines = 0; }
                if (lines > 0)
                {
                    codeMod.DeleteLines(1, lines);
                }

                codeMod.AddFromString(wrapped);

                // Persist to disk: try each save method the project may expose
                // until the .swp exists; plain Save is skipped.
                var saved = false;
                // The methods are tried in this order and the first one that produces the file
                // wins. Plain Save takes no path argument, so it is skipped. Success is judged by
                // the file existing, not by the call returning, because a method can return
                // without writing to swpPath.
                foreach (var method in new[] { "SaveAs", "SaveAsText", "SaveCopyAs", "Save" })
                {
                    try
                    {
                        if (method.Equals("Save", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        vbproj.GetType().InvokeMember(
                            method,
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.InvokeMethod,
                            null,
                            vbproj,
                            new object[] { swpPath });
                        saved = File.Exists(swpPath);
                        if (saved) break;
                    }
                    catch
                    {
                        // try next style
                    }
                }

                // When every method throws or none produces the file, the result counts as a
                // failure and the caller falls back to .swb.
                if (!saved)
                {
                    diagnostics = "Failed to SaveAs VBA project as .swp via automation (SaveAs/SaveCopyAs not available).";
                    swpPath = null;
                    RemoveAddedComponent(components, comp);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                diagnostics = $"Exception while saving .swp via VBA automation: {ex.Message}";
                swpPath = null;
                RemoveAddedComponent(components, comp);
                return false;
            }
        }

        private static void RemoveAddedComponent(dynamic? components, dynamic? comp)
        {
            if (components is null || comp is null)
            {
                return;
            }

            try
            {
                components.Remove(comp);
            }
            catch (Exception removeEx)
            {
                Logger.Warn($"MacroStorageService: could not remove the added VBA module: {removeEx.Message}");
            }
        }

        private string WrapVbaCode(string vbaCode)
        {
            // If the code doesn't define Sub/Function then wrap it in a Main Sub.
            // Option Explicit is added when it is missing.
            var containsOptionExplicit = vbaCode.Contains("Option Explicit");
            // Code that defines any Sub or Function with parentheses is passed through unwrapped.
            // A bare script is wrapped line by line in Sub Main and indented by four spaces. This
            // Option Explicit check is case-sensitive, unlike EnsureOptionExplicit.
            if (Regex.IsMatch(vbaCode, @"\b(Sub|Function)\s+\w+\s*\(", RegexOptions.IgnoreCase))
            {
                if (!containsOptionExplicit)
                {
                    return "Option Explicit\r\n\r\n" + vbaCode;
                }
                return vbaCode;
            }

            var sb = new StringBuilder();
            if (!containsOptionExplicit)
            {
                sb.AppendLine("Option Explicit");
            }
            sb.AppendLine();
            sb.AppendLine("Sub Main()");
            sb.AppendLine();
            foreach (var line in vbaCode.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    sb.AppendLine("    " + line);
                }
                else
                {
                    sb.AppendLine();
                }
            }
            sb.AppendLine();
            sb.AppendLine("End Sub");
            return sb.ToString();
        }

        private string SanitizeFileName(string fileName)
        {
            var invalid = Path.GetInvalidFileNameChars();
            // Each run of invalid file-name characters becomes one underscore and empty pieces are
            // dropped. For example, "a/b::c" becomes "a_b_c".
            return string.Join("_", fileName.Split(invalid, StringSplitOptions.RemoveEmptyEntries)).Trim();
        }

        /// <summary>
        /// Lists the macro files (*.sw*) and their error sidecars, newest-first
        /// </summary>
        public List<MacroMetadata> ListUserMacros()
        {
            var macros = new List<MacroMetadata>();

            // A missing folder gives an empty list, not an exception.
            if (!Directory.Exists(_userMacroDirectory))
            {
                return macros;
            }

            try
            {
                // "*.sw*" picks up both .swp and .swb files. Sidecars are added separately, and
                // Distinct removes any path that both patterns return.
                foreach (var filePath in Directory.GetFiles(_userMacroDirectory, "*.sw*")
                    // Error sidecars are listed as well.
                    .Concat(Directory.GetFiles(_userMacroDirectory, "*.error.txt"))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray())
                {
                    try
                    {
                        var fileInfo = new FileInfo(filePath);
                        macros.Add(new MacroMetadata
                        {
                            FilePath = filePath,
                            FileName = fileInfo.Name,
                            MacroName = fileInfo.Name.Split('_')[0], // Extract original name
                            CreatedDate = fileInfo.CreationTime,
                            ModifiedDate = fileInfo.LastWriteTime,
                            SizeBytes = fileInfo.Length
                        });
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Failed to read metadata for {filePath}", ex);
                    }
                }

                // Sorting uses the file-system creation time, not the timestamp in the name.
                macros = macros.OrderByDescending(m => m.CreatedDate).ToList();
            }
            catch (Exception ex)
            {
                // A failure while enumerating is logged, and the entries gathered so far are
                // returned. Those entries may not be sorted.
                Logger.Error($"Failed to list macros from {_userMacroDirectory}", ex);
            }

            return macros;
        }

        /// <summary>
        /// Reads the content of a saved macro
        /// </summary>
        public string GetMacroContent(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"Macro file not found: {filePath}");
            }

            try
            {
                return File.ReadAllText(filePath, SwbEncoding);
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to read macro from {filePath}", ex);
                throw;
            }
        }

        /// <summary>
        /// Deletes a macro and its sidecar error file if present
        /// </summary>
        public bool DeleteMacro(string filePath)
        {
            if (!File.Exists(filePath))
            {
                Logger.Warn($"Macro file not found for deletion: {filePath}");
                return false;
            }

            // Refuse to delete anything outside the macro directory; this is reported
            // as a failed delete rather than thrown.
            var expectedPrefix = _userMacroDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                 + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(filePath);
            // The prefix ends with a separator, so a sibling folder whose name starts with the
            // user folder name does not pass.
            if (!fullPath.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                Logger.Error($"Attempted to delete macro outside user directory: {fullPath}", null);
                return false;
            }

            try
            {
                // The macro is deleted first. A sidecar that cannot be removed is only logged, and
                // the call still returns true.
                File.Delete(fullPath);

                // Also delete the error file if it exists
                var errorPath = fullPath + ".error.txt";
                if (File.Exists(errorPath))
                {
                    try { File.Delete(errorPath); } catch (Exception ex) { Logger.Warn($"Failed to delete macro error sidecar: {errorPath}: {ex.Message}"); }
                }

                Logger.Info($"Deleted macro: {fullPath}");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to delete macro: {fullPath}", ex);
                return false;
            }
        }

        /// <summary>
        /// Gets the macro storage directory path
        /// </summary>
        public string GetMacroDirectory()
        {
            return _userMacroDirectory;
        }

        /// <summary>
        /// Removes macros older than the specified number of days
        /// </summary>
        public int CleanupOldMacros(int daysOld = 30)
        {
            // A negative daysOld puts the cutoff in the future and removes every listed file. Zero
            // removes everything created before now.
            var cutoffDate = DateTime.Now.AddDays(-daysOld);
            var macros = ListUserMacros();
            var deletedCount = 0;

            // The list includes sidecars, so an old sidecar is deleted on its own. A sidecar
            // already removed with its macro then fails the existence check and is not counted.
            foreach (var macro in macros)
            {
                if (macro.CreatedDate < cutoffDate)
                {
                    if (DeleteMacro(macro.FilePath))
                    {
                        deletedCount++;
                    }
                }
            }

            if (deletedCount > 0)
            {
                Logger.Info($"Cleaned up {deletedCount} old macros (older than {daysOld} days)");
            }

            return deletedCount;
        }
    }
}
