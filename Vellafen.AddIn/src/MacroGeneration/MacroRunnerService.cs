/*
 * Runs generated VBA macros in SolidWorks and reports each outcome as a MacroExecutionResult. A
 * run passes a security scan, then protected-path and read-only gates, then optional validation
 * against the active document type. It then saves the macro, runs it through one or more
 * entry-point names, and reads a VBA error sidecar the macro's trap may have written. Calls that
 * touch the SolidWorks COM objects go through the dispatcher under a reentrancy guard. The finally
 * block deletes the macro, its converted .swp, the sidecar, the smoke macro and same-named files
 * the run created, unless artifacts are kept or the macro timed out.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Registry;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.MacroGeneration
{
    /// <summary>
    /// The fields hold only collaborators, and each run tracks its paths in locals. The executor's
    /// LastRunTimedOut, LastErrorCode and LastError are read straight after each attempt, so they
    /// describe the most recent call made on that shared executor.
    /// </summary>
    public class MacroRunnerService
    {
        private readonly MacroValidator _validator;
        private readonly MacroStorageService _storageService;
        private readonly SolidWorksAutomation.MacroExecutor _macroExecutor;
        private readonly SolidWorks.Interop.sldworks.SldWorks _swApp;
        /// <summary>
        /// Marshals delegates onto the thread that owns the invoke target, where the STA COM calls
        /// on _swApp must run.
        /// </summary>
        private readonly ISolidWorksThreadDispatcher _solidWorksThread;

        /// <summary>
        /// The four collaborators are required and throw ArgumentNullException when null. Only the
        /// UI invoke-target provider may be omitted.
        /// </summary>
        public MacroRunnerService(
            MacroValidator validator,
            MacroStorageService storageService,
            SolidWorksAutomation.MacroExecutor macroExecutor,
            SolidWorks.Interop.sldworks.SldWorks swApp,
            Func<ISynchronizeInvoke> uiInvokeTargetProvider = null)
        {
            _validator = validator ?? throw new ArgumentNullException(nameof(validator));
            _storageService = storageService ?? throw new ArgumentNullException(nameof(storageService));
            _macroExecutor = macroExecutor ?? throw new ArgumentNullException(nameof(macroExecutor));
            _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
            // The provider is handed to the dispatcher as a delegate rather than called here. When
            // no provider was given, that delegate returns null.
            _solidWorksThread = SolidWorksThreadDispatcher.For(() => uiInvokeTargetProvider?.Invoke());
        }

        /// <summary>
        /// The guard is held for the whole dispatched call and disposed when Invoke returns or
        /// throws, so the guard scope matches the SolidWorks work exactly.
        /// </summary>
        private T RunOnSolidWorksThread<T>(Func<T> action)
        {
            using (Vellafen.AddIn.Core.Drawings.SolidWorksReentrancyGuard.Enter())
            {
                return _solidWorksThread.Invoke(action);
            }
        }

        /// <summary>
        /// Only with the watchdog off does the attempt go through the dispatcher and reentrancy
        /// guard. With it on, ExecuteMacro is called on the current thread, and the executor's
        /// LastRunTimedOut flag is what ExecuteMacroAsync checks afterwards.
        /// </summary>
        private bool ExecuteMacroAttempt(string macroPath, string moduleName, string procedureName)
        {
            if (!Core.SolidWorksAutomation.MacroExecutor.WatchdogEnabled)
            {
                // Un-watchdogged path: no timeout, run on the SolidWorks thread.
                return RunOnSolidWorksThread(() => _macroExecutor.ExecuteMacro(macroPath, moduleName, procedureName));
            }

            return _macroExecutor.ExecuteMacro(macroPath, moduleName, procedureName);
        }

        /// <summary>
        /// Gives the ordered entry points to try. For example, "Build" yields Build, Main, main.
        /// Null, blank, "main" or "MAIN" yield only Main, main, so Main is never tried twice under
        /// the same spelling.
        /// </summary>
        private static string[] BuildProcedureCandidates(string actualProcedureName)
        {
            if (string.IsNullOrWhiteSpace(actualProcedureName) ||
                actualProcedureName.Equals("Main", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { "Main", "main" };
            }

            return new[] { actualProcedureName, "Main", "main" };
        }

        /// <summary>
        /// Blank paths are dropped and duplicates are removed case-insensitively, so a file listed
        /// twice is deleted once. A failure on one file is logged and the loop goes on to the rest.
        /// </summary>
        private static void CleanupMacroArtifacts(params string[] paths)
        {
            foreach (var path in paths
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warn($"Failed to clean generated macro artifact: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Paths already in the macro's folder before a run, matched case-insensitively.
        /// </summary>
        private static HashSet<string> SnapshotMacroDir(string macroPath)
        {
            // An empty set, returned when the folder is missing or cannot be listed, makes
            // CollectNewSiblings treat every same-named file it finds afterwards as new. That can
            // include the macro itself, which the cleanup's de-duplication absorbs.
            try
            {
                var dir = Path.GetDirectoryName(macroPath);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                {
                    return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                }

                // GetFiles returns paths joined to the same directory string that
                // CollectNewSiblings lists later, so entries from both listings compare directly.
                return new HashSet<string>(Directory.GetFiles(dir), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.Debug($"MacroRunnerService: the macro folder could not be listed before the run, so leftover files cannot be told from new ones: {ex.GetType().Name}");
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Any file that appeared in the macro's folder during the run and shares the macro's name, whatever
        /// its extension.
        /// </summary>
        private static void CollectNewSiblings(string macroPath, HashSet<string> preExecFiles, List<string> extraArtifacts)
        {
            // Compares the folder after the run with the snapshot. For a macro at C:\t\Gen.swb, a
            // new C:\t\Gen.log is collected, a new C:\t\Other.txt is ignored, and Gen.swb is
            // skipped because it was already in the snapshot.
            try
            {
                // A null snapshot means the run never reached execution, so nothing is collected.
                if (preExecFiles == null || string.IsNullOrWhiteSpace(macroPath)) return;
                var dir = Path.GetDirectoryName(macroPath);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;

                var stem = Path.GetFileNameWithoutExtension(macroPath);
                foreach (var file in Directory.GetFiles(dir))
                {
                    if (preExecFiles.Contains(file)) continue;
                    if (string.Equals(Path.GetFileNameWithoutExtension(file), stem, StringComparison.OrdinalIgnoreCase))
                        extraArtifacts.Add(file);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logger.Debug($"MacroRunnerService: the macro folder could not be listed after the run, so its artefacts are not cleaned up: {ex.GetType().Name}");
            }
        }

        /// <summary>
        /// Stamp EndTime/Duration on every exit path so callers never see EndTime == default(DateTime)
        /// (which serialises to "0001-01-01T00:00:00Z" over MCP).
        /// </summary>
        private static MacroExecutionResult Settled(MacroExecutionResult result)
        {
            // Mutates and returns the same instance, so callers can ignore the return value. A
            // start of 10:00:00.000 and an end of 10:00:02.500 give a Duration of 2.5 seconds.
            result.EndTime = DateTime.UtcNow;
            result.Duration = result.EndTime - result.StartTime;
            return result;
        }

        /// <summary>The message to return when the active document is read-only, or null when
        /// it is not.</summary>
        private string RefusalForAReadOnlyActiveDocument()
        {
            // On the SolidWorks thread: ActiveDoc is an STA COM call.
            var fileProblem = RunOnSolidWorksThread(
                () => Vellafen.FeatureEngine.Context.ReadOnlyDocumentGuard.RefusalFor(_swApp.ActiveDoc as SolidWorks.Interop.sldworks.IModelDoc2));
            // The guard's text gains remediation advice. A null from the guard passes through
            // unchanged, which the caller reads as no refusal.
            return fileProblem is null
                ? null
                : $"{fileProblem} Close the file wherever else it is open (another SolidWorks window or another program), then reopen it here. Or save a copy under a new name with save_or_export and work on the copy.";
        }

        /// <summary>
        /// Each stage either returns early with a settled failure or falls through to the next.
        /// skipValidation bypasses only the validator; the security, protected-path and read-only
        /// gates still run. A null apiTargetYear means the resolver's default year. The only
        /// awaited step is the short delay after saving.
        /// </summary>
        public async Task<MacroExecutionResult> ExecuteMacroAsync(string vbaCode, string macroName = null, bool skipValidation = false, int? apiTargetYear = null)
        {
            // The "GeneratedMacro" default names only the result. The storage service still
            // receives macroName as passed, which may be null.
            var result = new MacroExecutionResult
            {
                MacroName = macroName ?? "GeneratedMacro",
                StartTime = DateTime.UtcNow
            };

            string macroPath = null;
            string convertedSwpPath = null;
            // VBA error sidecar path.
            string errorSidecarPath = null;
            string smokePath = null;
            // Read once per run. It decides both whether full paths appear in logs and messages
            // and whether the finally block deletes files.
            var keepMacroArtifacts = VellafenRuntimeMode.KeepMacroArtifacts;
            HashSet<string> preExecFiles = null;                  // macro-folder snapshot taken just before execution
            var extraArtifacts = new List<string>();              // sibling files the macro itself spawned
            // Set only inside the entry-point loop. It suppresses the sidecar read, the retries
            // and the whole cleanup.
            bool macroTimedOut = false;

            try
            {
                // Security: refuse macros the security scanner blocks.
                var securityScan = VbaSecurityScanner.Scan(vbaCode);
                // A blocked macro returns before any SolidWorks call or file write, so every path
                // is still null and the cleanup filters them out.
                if (securityScan.IsBlocked)
                {
                    result.Success = false;
                    result.ErrorMessage = "Macro blocked by security policy (disallowed operations: " +
                        string.Join("; ", securityScan.Violations) +
                        "). VELLAFEN macros may only automate SolidWorks.";
                    Settled(result);
                    Logger.Warn($"Macro blocked by security policy: {string.Join("; ", securityScan.Violations)}");
                    return result;
                }

                // File access control: refuse to run against a file under a protected path, checking both the
                // active document and the paths the macro reaches.
                var protectedPathRefusal = Vellafen.FeatureEngine.Context.ProtectedPathGuard.RefusalForActiveDocument()
                    ?? VbaProtectedPathGate.RefusalForWhatTheMacroReaches(vbaCode);
                // The active document's protected-path refusal wins over the macro-reach refusal
                // through ??. The read-only check, which needs a SolidWorks thread call, runs only
                // when neither protected-path check refused.
                var refusal = protectedPathRefusal != null
                    ? $"{protectedPathRefusal} Ask an organisation administrator to approve the change, or work on a document outside the protected paths."
                    : RefusalForAReadOnlyActiveDocument();    // A read-only file refuses too.
                if (refusal != null)
                {
                    result.Success = false;
                    result.ErrorMessage = refusal;
                    Settled(result);
                    Logger.Warn($"Macro blocked before it ran: {refusal}");
                    return result;
                }

                // Validate macro before execution
                if (!skipValidation)
                {
                    // The string may be "None" or "Unknown" rather than a document kind, and it
                    // goes to the validator as is.
                    var activeDocType = GetActiveDocumentType();
                    var target = apiTargetYear ?? SolidWorksApiTargetYearResolver.DefaultYear;
                    var validationResult = _validator.Validate(vbaCode, activeDocType, target);
                    result.ValidationResult = validationResult;
                    
                    if (!validationResult.IsValid)
                    {
                        result.Success = false;
                        // Only a generic message is set here. The per-rule details are in
                        // ValidationErrors, and the full result is in ValidationResult.
                        result.ErrorMessage = $"Macro validation failed";
                        // Store validation errors in result for caller access
                        result.ValidationErrors = validationResult.Errors;
                        Settled(result);
                        Logger.Warn($"Macro validation failed: {result.ErrorMessage}");
                        return result;
                    }

                    // Warnings never block the run. ValidationWarnings stays null unless there is
                    // at least one.
                    if (validationResult.Warnings.Count > 0)
                    {
                        result.ValidationWarnings = validationResult.Warnings;
                        Logger.Info($"Macro validation passed with {validationResult.Warnings.Count} warnings");
                    }
                }

                // Save macro to the temp folder.
                try
                {
                    // Saved on the SolidWorks thread because the storage service is handed _swApp
                    // for the VBA-API save. macroPath is captured before any check, so the finally
                    // block can delete the file even when a later step fails.
                    var save = RunOnSolidWorksThread(() => _storageService.SaveGeneratedMacroWithVbaApi(_swApp, vbaCode, macroName));
                    macroPath = save.MacroPath;
                    _ = save.FileType;
                    errorSidecarPath = save.ErrorSidecarPath;
                    result.MacroPath = macroPath;
                    if (!string.IsNullOrWhiteSpace(save.Diagnostics))
                        Logger.Warn($"Macro save diagnostics: {save.Diagnostics}");
                    
                    // Wait a moment to ensure file system has flushed the file
                    await Task.Delay(100).ConfigureAwait(false);
                    
                    // Check the saved macro file exists
                    if (!File.Exists(macroPath))
                    {
                        // A missing file fails the run before any execution is attempted.
                        result.Success = false;
                        result.ErrorMessage = "Macro file was not created";
                        Settled(result);
                        Logger.Error($"Macro file not found after save: {macroPath}", null);
                        return result;
                    }

                    // For C:\t\Gen.swb, this looks for C:\t\Gen.swp. The path is kept only if that
                    // file exists; otherwise it is reset to null, so execution uses the .swb and
                    // the cleanup has one less path.
                    if (!string.IsNullOrWhiteSpace(macroPath) && macroPath.EndsWith(".swb", StringComparison.OrdinalIgnoreCase))
                    {
                        convertedSwpPath = Path.ChangeExtension(macroPath, ".swp");
                        if (!string.IsNullOrWhiteSpace(convertedSwpPath) && File.Exists(convertedSwpPath))
                        {
                            Logger.Info(keepMacroArtifacts
                                ? $"Detected converted macro .swp at: {convertedSwpPath} (will prefer this for execution)"
                                : "Detected converted macro .swp (will prefer this for execution)");
                        }
                        else
                        {
                            convertedSwpPath = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in saving, the existence check or the .swp probe ends here. If
                    // macroPath was already set, the finally block still removes the file.
                    result.Success = false;
                    result.ErrorMessage = $"Failed to save macro: {ex.Message}";
                    Settled(result);
                    Logger.Error("Failed to save macro", ex);
                    return result;
                }

                // Execute macro (prefer converted .swp if present)
                try
                {
                    // The .swp is preferred whenever the probe above found one.
                    var executionPath = !string.IsNullOrWhiteSpace(convertedSwpPath) ? convertedSwpPath : macroPath;

                    Logger.Info(keepMacroArtifacts
                        ? $"Executing macro: {executionPath}"
                        : "Executing generated SolidWorks operation.");

                    // Check if there's an active document - macro requires a document
                    var activeDocType = RunOnSolidWorksThread(() => (_swApp?.ActiveDoc as SolidWorks.Interop.sldworks.ModelDoc2)?.GetType());
                    // The value is null both when nothing is open and when the active document is
                    // not a ModelDoc2. This check runs after the save, so the saved file is still
                    // cleaned up on this early return.
                    if (!activeDocType.HasValue)
                    {
                        result.Success = false;
                        result.ErrorMessage = "No active document. Please open a Part or Assembly document first.";
                        Settled(result);
                        Logger.Warn("Cannot execute macro: No active document");
                        return result;
                    }

                    // The enum's numeric values are logged next to the actual type so the raw
                    // number can be read off directly.
                    Logger.Info($"Active document type: {activeDocType.Value} (PART={(int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocPART}, ASSEMBLY={(int)SolidWorks.Interop.swconst.swDocumentTypes_e.swDocASSEMBLY})");

                    // Extract actual procedure name from macro code
                    var actualProcedureName = ExtractProcedureName(executionPath);
                    // ExtractProcedureName returns null for a missing file, a failed read or no
                    // Sub/Function found. All of these fall back to Main.
                    if (string.IsNullOrEmpty(actualProcedureName))
                    {
                        actualProcedureName = "Main"; // Default fallback
                    }
                    // A .swb execution path overrides any extracted name with Main, so its
                    // candidates are just Main and main.
                    try
                    {
                        // A .swb is run through its Main entry point.
                        if (executionPath?.EndsWith(".swb", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            actualProcedureName = "Main";
                        }
                    }
                    catch (Exception vectorEx)
                    {
                        Logger.Debug($"MacroRunnerService: the execution path was unreadable, so the entry point stays as asked: {vectorEx.GetType().Name}");
                    }
                    Logger.Info($"Using procedure name: {actualProcedureName}");

                    // Remember what the macro's folder held before this run, so files the macro itself wrote
                    // can be found and removed afterwards.
                    preExecFiles = SnapshotMacroDir(macroPath);

                    // Try execution with actual procedure name first, then fallback to "Main"
                    var executionSuccess = false;
                    // The loop stops on success, on a timeout, or on any error code other than 22.
                    // For an extracted name "Build": Build fails with 22, Main fails with 22, then
                    // main is the last try, and executionSuccess holds that final outcome.
                    foreach (var procedureCandidate in BuildProcedureCandidates(actualProcedureName))
                    {
                        Logger.Info($"Executing macro entry point '{procedureCandidate}' (module auto-detect).");
                        // An empty module name is passed on every attempt, so the executor
                        // resolves the module itself.
                        executionSuccess = ExecuteMacroAttempt(executionPath, string.Empty, procedureCandidate);
                        if (executionSuccess)
                        {
                            Logger.Info($"Macro executed successfully with entry point: '{procedureCandidate}'");
                            break;
                        }

                        // A macro that timed out may still be running and hold its file locked; retrying the
                        // same file under another entry point would just fail on the lock, and its files must
                        // not be swept up by the cleanup.
                        if (_macroExecutor.LastRunTimedOut)
                        {
                            macroTimedOut = true;
                            break;
                        }

                        // An error code of 22 means SolidWorks could not find the entry point at all — the only failure a different spelling can fix. Any other failure means the macro ran and failed, and running it again under another name runs it twice.
                        if (_macroExecutor.LastErrorCode != 22)
                        {
                            Logger.Warn($"Macro ran and failed (SolidWorks error code {_macroExecutor.LastErrorCode}); not retrying under another entry point.");
                            break;
                        }
                    }

                    // Recorded whether or not the run succeeded, so callers can tell a timeout
                    // from an ordinary failure.
                    result.TimedOut = macroTimedOut;

                    if (!executionSuccess)
                    {
                        result.Success = false;
                        // The executor's last error message is the preferred explanation on both
                        // the .swb and non-.swb branches.
                        var detail = _macroExecutor.LastError;
                        if (!string.IsNullOrWhiteSpace(macroPath) &&
                            macroPath.EndsWith(".swb", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!string.IsNullOrWhiteSpace(detail))
                            {
                                result.ErrorMessage = detail;
                            }
                            else
                            {
                                // After a macro error, this must not claim the smoke itself ran OK — only
                                // whether a tiny macro can execute afterwards (RunMacro2 reentrancy).
                                var smokeCanRun = false;

                                try
                                {
                                    // The smoke macro goes through the plain SaveGeneratedMacro,
                                    // not the VBA-API save or the dispatcher. Its path is recorded
                                    // before it runs, so the finally block deletes it. smokeCanRun
                                    // stays false if saving or running it throws.
                                    var smoke = "Option Explicit\r\n" +
                                                "Sub Main()\r\n" +
                                                "    Dim vellafenSmokeOk As Boolean\r\n" +
                                                "    vellafenSmokeOk = True\r\n" +
                                                "End Sub\r\n";
                                    // Uses its own (trivial) macro path; should not reference/modify user sketch data.
                                    smokePath = _storageService.SaveGeneratedMacro(smoke, "VellafenSmokeTest");
                                    smokeCanRun = ExecuteMacroAttempt(smokePath, string.Empty, "Main");
                                }
                                catch
                                {
                                    // Ignore smoke failures; main diagnosis is still returned.
                                }

                       // The smoke result picks between pointing at a compile error and pointing
                       // at blocked macro execution. The macro and smoke file paths are written
                       // into the text only when artifacts are kept, matching the logging rule.
                       result.ErrorMessage =
                           "Macro execution failed after saving as a .swb fallback.\n\n" +
                           (smokeCanRun
                               ? "Smoke test: OK (RunMacro2 works). This strongly suggests a VBA compile error in the generated macro.\n" +
                                 "Tip: Open the converted .swp in the VBA editor and use Debug > Compile to see the exact failing line.\n\n"
                               : "Smoke test: FAILED (RunMacro2 may be blocked by environment/security).\n\n") +
                           "Important note:\n" +
                           "- SolidWorks often needs to convert .swb -> .swp the first time (it may show a conversion dialog).\n" +
                           "- If you run the .swb once via Tools > Macro > Run and click OK, it should create a .swp next to it.\n" +
                           (System.IO.Path.ChangeExtension(macroPath ?? string.Empty, ".swp") is { } expectedSwpPath
                               ? $"  Expected converted .swp path: {expectedSwpPath}\n\n"
                               : "\n") +
                           "Next steps:\n" +
                           "1) Try running the .swb manually: Tools > Macro > Run...\n" +
                           (keepMacroArtifacts
                               ? $"2) Select: {macroPath}\n" +
                                 "3) If blocked, check Tools > Options > System Options > Security (macro settings)\n\n" +
                                 (smokePath is not null ? $"Smoke test macro path: {smokePath}\n\n" : "")
                               : "2) If blocked, check Tools > Options > System Options > Security (macro settings).\n\n");
                            }
                        }
                        else
                        {
                            // Outside the .swb branch, the executor's detail is used when it is
                            // not null.
                            result.ErrorMessage = detail ?? "Macro execution returned false";
                        }

                        Logger.Warn($"Macro execution failed: {result.ErrorMessage}");
                    }
                    else
                    {
                        // Success here can still be overturned by the sidecar check below.
                        result.Success = true;
                        Logger.Info($"Macro executed successfully");
                    }
                    
                    // Error sidecar check: read what the in-macro error trap wrote (VBA Err.Number / Err.Description),
                    // so a runtime error the trap caught is reported instead of a clean finish.
                    if (!macroTimedOut && !string.IsNullOrWhiteSpace(errorSidecarPath))
                    {
                        // The sidecar is read even after a reported success. Any non-blank content
                        // sets Success to false and replaces ErrorMessage, including an earlier
                        // failure message. It is skipped after a timeout because the macro may
                        // still be running.
                        try
                        {
                            if (File.Exists(errorSidecarPath))
                            {
                                var raw = File.ReadAllText(errorSidecarPath);
                                if (!string.IsNullOrWhiteSpace(raw))
                                {
                                    var parsed = ParseVbaErrorSidecar(raw);
                                    result.Success = false;
                                    result.ErrorMessage = parsed;
                                    Logger.Warn($"Macro raised a VBA error (captured via sidecar): {parsed}");
                                }

                                try
                                {
                                    // The file is removed after reading, whether it was blank or
                                    // not.
                                    File.Delete(errorSidecarPath);
                                }
                                catch (Exception deleteEx) when (deleteEx is IOException || deleteEx is UnauthorizedAccessException)
                                {
                                    Logger.Debug($"MacroRunnerService: the VBA error sidecar could not be removed, so the next run may read a stale one: {deleteEx.GetType().Name}");
                                }
                            }
                        }
                        catch (Exception sidecarEx)
                        {
                            Logger.Warn($"Failed to read VBA error sidecar '{errorSidecarPath}': {sidecarEx.Message}");
                        }
                    }

                    // Collect anything new the macro itself wrote that shares the macro's name.
                    CollectNewSiblings(macroPath, preExecFiles, extraArtifacts);
                }
                catch (Exception ex)
                {
                    // Execution-stage exceptions are caught here and still reach Settled below. An
                    // exception thrown before CollectNewSiblings means no same-named new files are
                    // collected for cleanup.
                    result.Success = false;
                    result.ErrorMessage = $"Macro execution exception: {ex.Message}";
                    Logger.Error("Macro execution exception", ex);
                }

                Settled(result);
                return result;
            }
            catch (Exception ex)
            {
                // Mainly catches exceptions from the gates and validation: the scanner, the path
                // guards, the read-only check and the validator.
                result.Success = false;
                result.ErrorMessage = $"Unexpected error: {ex.Message}";
                Settled(result);
                Logger.Error("Unexpected error in ExecuteMacroAsync", ex);
                return result;
            }
            finally
            {
                // Runs on every exit, including the early gate and validation returns. After a
                // timeout nothing is deleted, and result.MacroPath keeps pointing at the macro.
                if (macroTimedOut)
                {
                    // A file the timed-out macro holds open cannot be deleted, and a running macro may still rewrite it afterwards.
                    Logger.Warn("Macro timed out and is still running; leaving its artifacts on disk rather than deleting files a live macro holds open.");
                }
                else if (!keepMacroArtifacts)
                {
                    // Null entries for stages the run never reached are filtered out inside
                    // CleanupMacroArtifacts.
                    var artifactPaths = new List<string> { macroPath, convertedSwpPath, errorSidecarPath, smokePath };
                    artifactPaths.AddRange(extraArtifacts);
                    CleanupMacroArtifacts(artifactPaths.ToArray());
                    // Cleared so the result never points at a file that was just deleted. When
                    // artifacts are kept, MacroPath stays set.
                    result.MacroPath = null;
                }
            }
        }

        /// <summary>
        /// Maps the active document to "Part", "Assembly" or "Drawing". It returns "None" when
        /// _swApp exists but there is no ModelDoc2 active. It returns "Unknown" for a null _swApp,
        /// any other document type, or an exception, which is logged rather than thrown.
        /// </summary>
        private string GetActiveDocumentType()
        {
            try
            {
                // On the SolidWorks thread; ActiveDoc is an STA COM call.
                SolidWorks.Interop.swconst.swDocumentTypes_e? docType = RunOnSolidWorksThread(() =>
                    _swApp?.ActiveDoc is SolidWorks.Interop.sldworks.ModelDoc2 doc ? (SolidWorks.Interop.swconst.swDocumentTypes_e?)doc.GetType() : null);
                if (!docType.HasValue)
                {
                    return _swApp is null ? "Unknown" : "None";
                }

                if (docType.Value == SolidWorks.Interop.swconst.swDocumentTypes_e.swDocPART)
                    return "Part";
                else if (docType.Value == SolidWorks.Interop.swconst.swDocumentTypes_e.swDocASSEMBLY)
                    return "Assembly";
                else if (docType.Value == SolidWorks.Interop.swconst.swDocumentTypes_e.swDocDRAWING)
                    return "Drawing";

                return "Unknown";
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get active document type", ex);
                return "Unknown";
            }
        }

        /// <summary>
        /// Validate macro code without executing it.
        /// </summary>
        /// <param name="vbaCode">VBA code to validate</param>
        /// <param name="activeDocTypeOverride">Caller-specified document context (e.g. from the pipeline); defaults to the live active document.</param>
        /// <param name="apiTargetYear">SolidWorks API year the generated macro runs against (capability gating).</param>
        /// <returns>Validation result</returns>
        public MacroValidationResult ValidateMacro(string vbaCode, string? activeDocTypeOverride = null, int? apiTargetYear = null)
        {
            // A blank or whitespace override counts as absent, and the live active document is
            // used instead.
            var activeDocType = string.IsNullOrWhiteSpace(activeDocTypeOverride)
                ? GetActiveDocumentType()
                : activeDocTypeOverride;
            return _validator.Validate(vbaCode, activeDocType, apiTargetYear ?? SolidWorksApiTargetYearResolver.DefaultYear);
        }

        /// <summary>
        /// Parses the sidecar text the macro's error trap writes when it catches a runtime error:
        /// "number=", "description=" and "source=" lines.
        /// </summary>
        private static string ParseVbaErrorSidecar(string raw)
        {
            // Keys are matched case-insensitively, and a later duplicate line overwrites an
            // earlier one. For example, "number=5", "Description=Bad call" and "source=Module1"
            // give "VBA Err 5: Bad call [source: Module1]". The number goes through
            // NumberTokens.TryReadTally with its return value ignored. If there is no number line,
            // tally stays 0.
            long tally = 0;
            string description = null;
            string source = null;
            foreach (var rawLine in raw.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
            {
                var line = rawLine?.Trim();
                if (string.IsNullOrEmpty(line)) continue;
                var eq = line.IndexOf('=');
                // Skips lines with no '=' (index -1) and lines with an empty key ('=' at index 0).
                if (eq <= 0) continue;
                var key = line.Substring(0, eq).Trim().ToLowerInvariant();
                // Splits only at the first '=', so a description that itself contains '=' is kept
                // whole.
                var value = line.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "number": NumberTokens.TryReadTally(value, out tally); break;
                    case "description": description = value; break;
                    case "source": source = value; break;
                }
            }

            // A missing description becomes "(no description)", and the source suffix is left out
            // when there is no source.
            var descText = string.IsNullOrWhiteSpace(description) ? "(no description)" : description!.Trim();
            var sourceSuffix = string.IsNullOrWhiteSpace(source) ? string.Empty : $" [source: {source!.Trim()}]";
            return $"VBA Err {tally}: {descText}{sourceSuffix}";
        }

        /// <summary>
        /// A Main procedure is looked for anywhere first; only if there is none does the first Sub
        /// or Function in the text win. The name comes back as spelled in the file, so "MAIN" is
        /// returned as "MAIN", and BuildProcedureCandidates then reduces that to Main and main. Any
        /// exception is logged and yields null.
        /// </summary>
        private string ExtractProcedureName(string macroPath)
        {
            try
            {
                if (!File.Exists(macroPath))
                {
                    return null;
                }
                
                var content = File.ReadAllText(macroPath);
                // A Main procedure is the entry point even when helpers are declared before it.
                var mainMatch = System.Text.RegularExpressions.Regex.Match(
                    content,
                    @"\b(?:Sub|Function)\s+(Main)\s*\(",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase
                );
                if (mainMatch.Success)
                {
                    return mainMatch.Groups[1].Value;
                }
                // Match Sub/Function name pattern: Sub ProcedureName() or Function ProcedureName()
                var subMatch = System.Text.RegularExpressions.Regex.Match(
                    content, 
                    @"\b(Sub|Function)\s+(\w+)\s*\(", 
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase
                );
                
                // Group 2 is the procedure name; group 1 only captures the Sub or Function
                // keyword.
                if (subMatch.Success && subMatch.Groups.Count > 2)
                {
                    return subMatch.Groups[2].Value;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn($"Failed to extract procedure name from macro: {ex.Message}");
            }
            
            return null;
        }
    }

    /// <summary>
    /// A mutable result that ExecuteMacroAsync fills stage by stage. ValidationResult is set only
    /// when validation ran, ValidationErrors only when validation failed, and MacroRunnerService
    /// does not assign MutationReceipt.
    /// </summary>
    public class MacroExecutionResult
    {
        public bool Success { get; set; }
        public string MacroName { get; set; }
        /// <summary>
        /// Null once the cleanup has deleted the macro, and also when the run stopped before
        /// saving.
        /// </summary>
        public string MacroPath { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// True when an attempt timed out. In that case the macro's files are left on disk.
        /// </summary>
        public bool TimedOut { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>
        /// Always EndTime minus StartTime, stamped by Settled on every exit.
        /// </summary>
        public TimeSpan Duration { get; set; }
        public Vellafen.AddIn.Core.Registry.MacroValidationResult ValidationResult { get; set; }
        public List<Vellafen.AddIn.Core.Registry.ValidationError> ValidationErrors { get; set; }
        public List<Vellafen.AddIn.Core.Registry.ValidationWarning> ValidationWarnings { get; set; }

        public MutationReceipt? MutationReceipt { get; set; }
    }
}
