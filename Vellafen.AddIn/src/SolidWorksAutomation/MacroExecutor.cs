using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.IO;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.AddIn.Core.Drawings;

namespace Vellafen.AddIn.Core.SolidWorksAutomation
{
    /// <summary>
    /// Runs SolidWorks macros behind a watchdog and puts back the sketching state a macro leaves behind.
    /// </summary>
    public class MacroExecutor
    {
        private readonly SldWorks _swApp;
        /// <summary>
        /// The SolidWorks error code for an entry point that was not found. It is the only code
        /// that triggers retries under other module names.
        /// </summary>
        public const int WrongModuleOrProcedureError = 22;

        /// <summary>The SolidWorks application whose macros this executor runs; read-only, set at construction.</summary>
        public SldWorks SolidWorksApp => _swApp;

        /// <summary>
        /// Holds the message of the most recent failure, timeout or exception.
        /// </summary>
        public string? LastError { get; private set; }
        /// <summary>
        /// The error code SolidWorks reported for the most recent
        /// <see cref="ExecuteMacro"/> attempt. Reset to 0 at each attempt.
        /// 0 is also the reading for a run the watchdog abandoned, whose
        /// outcome is unknown — see <see cref="LastRunTimedOut"/>.
        /// </summary>
        public int LastErrorCode { get; private set; }
        /// <summary>
        /// True when the most recent <see cref="ExecuteMacro"/> attempt was
        /// abandoned by the bounding watchdog rather than observed to return,
        /// or was refused because an abandoned macro is still running
        /// — in which case <see cref="LastErrorCode"/> is 0 and means
        /// *unknown*, not *success*. Reset to false at each attempt.
        /// </summary>
        public bool LastRunTimedOut { get; private set; }
        /// <summary>
        /// True while a macro given up on by the watchdog is still executing
        /// inside SolidWorks.
        ///
        /// RunMacro2 cannot be interrupted, so abandoning the call guards the
        /// *host* without stopping the work. While it runs, a second RunMacro2
        /// would not run at all (RunMacro is not re-entrant) and would only be
        /// reported as a failure, so new runs are refused until it ends.
        /// </summary>
        public static bool MacroStillRunning => Volatile.Read(ref _macrosInFlight) > 0;

        // Count of RunMacro2 calls issued through this code that have not yet
        // returned. Incremented before the worker thread is started and
        // decremented when its call returns.
        private static int _macrosInFlight;

        public MacroExecutor(SldWorks swApp)
        {
            // A null application is rejected here, so later calls can use _swApp without checking.
            _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
            // LastError starts empty and is cleared again after every successful run.
            LastError = string.Empty;
        }

        /// <summary>
        /// Default time to wait for a macro to return before treating the attempt
        /// as abandoned.
        ///
        /// RunMacro2 has no timeout and no completion callback, so a macro that
        /// never returns would hang the host. The value can be changed through the
        /// VELLAFEN_MACRO_TIMEOUT_SECONDS environment variable; 0 disables the watchdog.
        /// </summary>
        private static readonly TimeSpan DefaultExecutionTimeout = TimeSpan.FromSeconds(120);

        /// <summary>
        /// Executes a SolidWorks macro with watchdog protection
        /// </summary>
        /// <param name="macroPath">Full path to macro file</param>
        /// <param name="moduleName">Module name (use empty string for standalone macros)</param>
        /// <param name="procedureName">Procedure name to execute</param>
        /// <returns>True if successful, false otherwise</returns>
        public bool ExecuteMacro(string macroPath, string moduleName, string procedureName)
        {
            try
            {
                // Both are reset here so a stale code or timeout flag from an earlier call is
                // never reported for this one.
                LastErrorCode = 0;
                LastRunTimedOut = false;

                if (MacroStillRunning)
                {
                    // Refuse rather than enqueue. RunMacro is not re-entrant, so a
                    // second call issued while the first is still executing would
                    // not run the macro at all and would only be reported as a failure.
                    LastError =
                        "A previous macro exceeded the watchdog and is STILL RUNNING inside SolidWorks. "
                        + "Running another macro now would queue behind it and execute unsupervised against "
                        + "a model that macro is still changing. Wait for SolidWorks to finish, or restart it.";
                    // A refused run is flagged the same way as an abandoned one, so callers read
                    // LastErrorCode 0 as unknown.
                    LastRunTimedOut = true;
                    Logger.Error($"MacroExecutor: {LastError}");
                    return false;
                }

                if (string.IsNullOrWhiteSpace(macroPath))
                {
                    Logger.Error("MacroExecutor: macroPath is null or empty");
                    return false;
                }

                if (!File.Exists(macroPath))
                {
                    Logger.Error($"MacroExecutor: Macro file not found: {macroPath}");
                    return false;
                }

                // The macro path is logged only when macro artifacts are kept.
                Logger.Info(VellafenRuntimeMode.KeepMacroArtifacts
                    ? $"MacroExecutor: Executing macro: {macroPath}"
                    : "MacroExecutor: Executing generated operation");
                // Module and procedure names are logged on every run, unlike the macro path.
                Logger.Info($"  Module: {moduleName}, Procedure: {procedureName}");

                // No RunMacro2 options are requested. Every attempt, retries included, passes this
                // same value.
                int options = 0; // No special options

                int errors = 0;

                // RunMacro2 signature: (fileName, module, procedure, options, out error)
                bool success = RunMacroThenPutBackSketching(macroPath, moduleName, procedureName, options, out errors);
                LastErrorCode = errors;
                if (LastRunTimedOut)
                {
                    // No retry after a timeout: the first run may still be executing.
                    return false;
                }

                // A run succeeded only when the returned flag is true and the error
                // code is 0. Only error 22 (entry point not found) leads to retrying
                // under other module names.
                if (!success || errors != 0)
                {
                    // Try other module names only when SolidWorks could not find the entry point
                    if (errors == WrongModuleOrProcedureError)
                    {
                        // Module names commonly used by macros:
                        // - "" (empty string) - standalone macros
                        // - "Module1"
                        // - "Macro1"
                        // - "UserFilletMacro"
                        // - "ThisDocument" - document-specific macros
                        string[] alternativeModules = { "", "Module1", "Macro1", "UserFilletMacro", "ThisDocument" };

                    // Tried in array order. The loop stops at the first success, timeout or non-22
                    // error.
                    foreach (var altModule in alternativeModules)
                    {
                        // The module already tried is skipped. The comparison ignores case, so
                        // "module1" also skips "Module1".
                        if (altModule.Equals(moduleName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        Logger.Info($"MacroExecutor: Entry point not found (error {WrongModuleOrProcedureError}); retrying with module name: '{altModule}'");
                        // Reset so a value left from the previous attempt cannot leak into this
                        // one.
                        errors = 0;
                        success = RunMacroThenPutBackSketching(macroPath, altModule, procedureName, options, out errors);
                        // LastErrorCode always holds the code of the latest attempt, not the
                        // first.
                        LastErrorCode = errors;
                        // A timed-out retry ends the ladder at once, for the same reason as the
                        // first attempt.
                        if (LastRunTimedOut)
                        {
                            return false;
                        }
                        // Both conditions must hold, as for the first attempt.
                        if (success && errors == 0)
                        {
                            Logger.Info($"MacroExecutor: Success with module name: '{altModule}'");
                            LastError = string.Empty;
                            return true;
                        }

                        // Only keep probing module names while the entry point is still
                        // not found. Once the macro has run and failed, running it again
                        // would only re-apply the work it already did.
                        if (errors != WrongModuleOrProcedureError)
                        {
                            Logger.Warn(
                                $"MacroExecutor: Macro ran and failed under module '{altModule}' (error code {errors}); abandoning the entry-point ladder rather than re-executing it.");
                            // Error codes other than 22 mean the macro ran, so the ladder stops
                            // here.
                            break;
                        }
                    }
                    }

                    // After the ladder, success and errors hold the last attempt's values. The
                    // message therefore reports the last module tried, while the path log below
                    // names the module the caller passed.
                    string errorMessage = $"Macro execution failed. Result={success}, ErrorCode={errors}";
                    // Result false with code 0 means SolidWorks gave no code for the failure.
                    if (errors == 0)
                        errorMessage += ". SolidWorks did not provide an error code. This can happen if the macro file is invalid or cannot be opened.";
                    if (errors != 0)
                        errorMessage += $". SolidWorks error code: {errors}";

                    LastError = errorMessage;
                    Logger.Error($"MacroExecutor: {errorMessage}");
                    // Macro path, module and procedure are logged only when
                    // macro artifacts are kept.
                    if (VellafenRuntimeMode.KeepMacroArtifacts)
                    {
                        Logger.Error($"MacroExecutor: Macro path: {macroPath}, Module: {moduleName}, Procedure: {procedureName}");
                    }
                    return false;
                }

                Logger.Info("MacroExecutor: Macro executed successfully");
                LastError = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                Logger.Error("MacroExecutor: Exception during macro execution", ex);
                return false;
            }
        }

        /// <summary>
        /// Runs a macro and, unless the watchdog abandoned it, puts back the sketching
        /// state the macro left behind.
        /// </summary>
        private bool RunMacroThenPutBackSketching(
            string macroPath,
            string moduleName,
            string procedureName,
            int options,
            out int errors)
        {
            // One restore on every exit, the throwing ones included.
            try
            {
                // Any exception still passes through the finally below, so the sketching options
                // are put back on a throwing exit as well.
                return RunMacroGuarded(macroPath, moduleName, procedureName, options, out errors);
            }
            finally
            {
                // Skipped after a watchdog abandonment: the macro may still be running.
                if (!LastRunTimedOut)
                {
                    // Called unconditionally rather than gated on a flag remembered
                    // during the run.
                    PutBackSketchingTheMacroLeft();
                }
            }
        }

        #region Sketching state restoration

        /// <summary>
        /// Puts back whatever sketching options the just-finished macro left changed,
        /// and logs what was put back and any faults.
        /// </summary>
        private void PutBackSketchingTheMacroLeft()
        {
            // The release reports the options it put back and any faults it met. Both lists are
            // only logged, never thrown.
            SystemOptionRelease release = SketchDbCapture.PutBackWhatAProgramLeft(_swApp);

            // An empty PutBack list means the macro left nothing to restore, and nothing is
            // logged.
            if (release.PutBack.Count > 0)
            {
                Logger.Warn(
                    "MacroExecutor: the macro ended with sketch entities still going straight to the database; put back to SolidWorks' normal sketching: "
                    + string.Join(", ", release.PutBack));
            }

            if (release.Faults.Count > 0)
            {
                Logger.Warn("MacroExecutor: " + string.Join("; ", release.Faults));
            }
        }

        #endregion

        /// <summary>
        /// Runs a macro in a way a caller can abandon: RunMacro2 has no timeout and
        /// no cancellation.
        ///
        /// The call is executed on a worker STA thread and awaited with the watchdog
        /// timeout. When the watchdog is disabled, or the caller is itself on an STA
        /// thread, the call runs inline on the calling thread.
        /// </summary>
        private bool RunMacroGuarded(
            string macroPath,
            string moduleName,
            string procedureName,
            int options,
            out int errors)
        {
            LastRunTimedOut = false;
            TimeSpan timeout = ResolveExecutionTimeout();

            // The inline path has no watchdog. It is taken when the timeout is 0 or less, or when
            // the caller is already an STA thread. Such a call can block the caller indefinitely,
            // and it never touches _macrosInFlight.
            if (timeout <= TimeSpan.Zero || Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                using (SolidWorksReentrancyGuard.Enter())
                {
                    return _swApp.RunMacro2(macroPath, moduleName, procedureName, options, out errors);
                }
            }

            // Defaults are kept if the worker throws before assigning them.
            bool workerResult = false;
            int workerErrorCode = 0;
            Exception? workerFailure = null;

            // Entered before the worker starts and released by the worker when its
            // call returns.
            IDisposable macroFence = SolidWorksReentrancyGuard.Enter();

            // The lambda writes into the locals above. The caller reads them only after a
            // successful Join.
            var worker = new Thread(() =>
            {
                // Disposing the fence here releases the reentrancy guard when the call ends. When
                // the caller has already disposed it after a timeout, the worker disposes it a
                // second time.
                using (macroFence)
                {
                try
                {
                    int workerErrors;
                    bool result = _swApp.RunMacro2(macroPath, moduleName, procedureName, options, out workerErrors);
                    workerResult = result;
                    workerErrorCode = workerErrors;
                }
                catch (Exception exception)
                {
                    // Captured so a failure on the worker is reported to the caller
                    // rather than vanishing with its thread.
                    workerFailure = exception;
                }
                finally
                {
                    // Runs even when RunMacro2 throws, so a failed call cannot leave the count
                    // raised forever.
                    Interlocked.Decrement(ref _macrosInFlight);
                }
                }
            })
            {
                // A background thread does not keep the process alive, so an abandoned worker
                // cannot hold the host open at exit.
                IsBackground = true,
                Name = "Vellafen.MacroWatchdog"
            };

            // The worker is an STA thread so that it can make the COM call itself,
            // while Join(timeout) below lets the caller give up on it.
            worker.SetApartmentState(ApartmentState.STA);
            // Incremented before Start so the worker's decrement can never run first. The count
            // therefore never dips below 0, and there is no moment when a started macro is not
            // counted.
            Interlocked.Increment(ref _macrosInFlight);

            worker.Start();

            // Join returns false while the worker is still inside RunMacro2. Its decrement has not
            // run yet, so _macrosInFlight stays above 0 and MacroStillRunning refuses every later
            // ExecuteMacro until that call finally returns.
            if (!worker.Join(timeout))
            {
                // RunMacro2 has no cancellation: release the guard, report the run as
                // abandoned and leave the worker to finish on its own.
                macroFence.Dispose();

                // This flag makes RunMacroThenPutBackSketching skip the sketching restore. It also
                // makes ExecuteMacro return at once without trying other module names, because the
                // abandoned macro may still be changing the model.
                LastRunTimedOut = true;
                LastError = BuildTimeoutMessage(timeout);
                Logger.Error($"MacroExecutor: {LastError}");
                // The out parameter must be assigned. Here 0 means unknown, not success;
                // LastRunTimedOut tells the two apart.
                errors = 0;
                return false;
            }

            // Reading the worker's captured locals is only done after Join has returned true. The
            // worker has ended by then, so its writes are visible here.
            if (workerFailure != null)
            {
                // Rethrown with the worker's original stack trace. The catch in ExecuteMacro turns
                // it into LastError and a false result.
                ExceptionDispatchInfo.Capture(workerFailure).Throw();
            }

            errors = workerErrorCode;
            return workerResult;
        }

        /// <summary>
        /// Reads the watchdog timeout. A set environment value is authoritative;
        /// otherwise the documented default applies.
        /// </summary>
        private static TimeSpan ResolveExecutionTimeout()
        {
            // A count of 0 or less disables the watchdog.
            var raw = Environment.GetEnvironmentVariable("VELLAFEN_MACRO_TIMEOUT_SECONDS");

            if (NumberTokens.TryReadCount(raw, out int seconds))
            {
                // For example, a value read as 30 gives a 30 s budget, while 0 or a negative count
                // gives TimeSpan.Zero, which disables the watchdog. A value TryReadCount cannot
                // read falls through to the 120 s default.
                return seconds > 0 ? TimeSpan.FromSeconds(seconds) : TimeSpan.Zero;
            }

            // Reached when the variable is unset or unreadable.
            return DefaultExecutionTimeout;
        }

        /// <summary>True when the watchdog is enabled at all.</summary>
        public static bool WatchdogEnabled => ResolveExecutionTimeout() > TimeSpan.Zero;

        private static string BuildTimeoutMessage(TimeSpan timeout)
        {
            // RunMacro2 has no completion signal, so the message says the outcome is
            // unknown rather than failed.
            return
                $"Macro execution did not return within the {timeout.TotalSeconds:N0}s watchdog and the wait was "
                + "ABANDONED (RunMacro2 has no abort, so the host cannot cancel it). The macro may still be "
                + "executing, or it may not have started at all because SolidWorks' UI thread is blocked — a "
                + "modal dialog or a long rebuild will do that. Either way SolidWorks may stay busy until it "
                + "settles. Treat this run as UNFINISHED, not as a no-op: work it had already committed stays in "
                + "the model, and the measured state at abandonment is reported alongside this message. "
                + "The usual causes are a non-terminating loop, a prompt waiting for input, and a macro "
                + "that is simply slower than the budget. Set VELLAFEN_MACRO_TIMEOUT_SECONDS to a larger "
                + "number of seconds to raise the budget, or 0 to disable the watchdog.";
        }

        /// <summary>
        /// Gets information about the current active document
        /// </summary>
        /// <returns>Document info or null if no document is active</returns>
        public string GetActiveDocumentInfo()
        {
            try
            {
                // With no active document the cast yields null, which is handled below.
                var doc = (ModelDoc2)_swApp.ActiveDoc;
                if (doc == null)
                {
                    return "No active document";
                }

                // This GetType is ModelDoc2's own method returning the document-type integer, not
                // object.GetType. Any other value reads as "Unknown".
                string docType = doc.GetType() == (int)swDocumentTypes_e.swDocASSEMBLY
                    ? "Assembly"
                    : doc.GetType() == (int)swDocumentTypes_e.swDocPART
                    ? "Part"
                    : doc.GetType() == (int)swDocumentTypes_e.swDocDRAWING
                    ? "Drawing"
                    : "Unknown";

                string docName = Path.GetFileName(doc.GetPathName());

                return $"Active Document: {docName} ({docType})";
            }
            catch (Exception ex)
            {
                // Failures are logged and turned into a fixed string, so this method never throws
                // to its caller.
                Logger.Error("MacroExecutor: Failed to get document info", ex);
                return "Error retrieving document info";
            }
        }
    }
}
