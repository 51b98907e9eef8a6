/*
 * Hosts the SolidWorks add-in lifecycle: COM builds the object on the SolidWorks thread, OnConnect
 * brings up session tracking, telemetry, cleanup, session guards, the task pane and the context
 * pipeline, and OnDisconnect releases what connect created. The fields carry those objects from
 * connect to disconnect. The context pipeline reports indexing progress to the task pane control
 * through its StatusChanged event. An exception in OnConnect is logged and rethrown so the load
 * fails, while one in OnDisconnect is logged and swallowed, which skips every cleanup step after
 * it.
 */
using System;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Xarial.XCad.Base.Attributes;
using Xarial.XCad.SolidWorks;
using Xarial.XCad.UI;
using Xarial.XCad.UI.TaskPane;
using Vellafen.AddIn.Utils;
using Vellafen.AddIn.Core.Api;
using Vellafen.AddIn.Core.Telemetry;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Toolbox;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Observability;
using Vellafen.AddIn.Properties;
using Vellafen.AddIn.UI.TaskPane;
using Microsoft.Extensions.Logging;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.Version;

namespace Vellafen.AddIn.Core;

    /// <summary>
    /// Main entry point for the SolidWorks add-in.
    /// Implements SwAddInEx from XCAD framework.
    /// </summary>
    [ComVisible(true)]
    [Guid("8a9f4d5e-7c3b-4e8f-9a1d-2b6e5f8c3d4a")]
    [Title("VELLAFEN")]
    [Description("VELLAFEN for SolidWorks")]
    [Icon(typeof(Resources), nameof(Resources.logo))]
    public class AddInEntryPoint : SwAddInEx
    {
        /// <summary>
        /// These fields are null until OnConnect reaches the step that creates each one, so they
        /// can still be null at disconnect when connect failed partway.
        /// </summary>
        private IXTaskPane<CopilotTaskPaneControl>? _taskPane;
        private ContextPipelineManager? _contextPipelineManager;
        private Microsoft.Extensions.Logging.ILoggerFactory? _loggerFactory;
        private CopilotTaskPaneControl? _taskPaneControl;
        private SaveReminderPreferenceGuard? _saveReminderGuard;
        private Vellafen.FeatureEngine.Platform.SessionLeftovers? _sessionLeftovers;
        private SolidWorksLoopClock? _loopClock;

        public AddInEntryPoint()
        {
            // COM constructed this object and holds it on this thread for the
            // whole session. Recording that lets every later cleanup decide
            // correctly about the thread it was handed (SolidWorksApartment).
            SolidWorksApartment.Claim();
        }

        public override void OnConnect()
        {
            try
            {
                CrashSentry.Install();

                // Begin pairs with EndClean in OnDisconnect, and its result about earlier
                // sessions' exits feeds both the crash notice and the offer of unfinished batches.
                var priorExits = SessionSentinel.Begin();
                PriorSessionCrashNotice.Record(priorExits);
                UnfinishedBatches.OfThisSession.OfferFrom(priorExits);

                // OnDisconnect sets this static hook back to null, so coercion reports reach the
                // log only while the add-in is connected.
                Vellafen.FeatureEngine.Serialization.FlexibleCoercionTelemetry.OnCoercion = (converter, kind, coerced) =>
                    Logger.Debug(
                        $"[FlexibleConverter] {converter} coerced {kind} → {coerced}. " +
                        $"Agent likely omitted the field or sent null; consider a normalizer alias.");

                // Runs before telemetry starts and before the API base URL is looked up below.
                EnvLoader.Load();

                // Telemetry goes up the moment the add-in does, and picks back
                // up where a previous session stopped. An update makes this the
                // first thing the new add-in reports about itself.
                VellafenTelemetry.EnsureStarted();
                DiagnosticsUploader.ScheduleStartupUpload();
                UpdateResultReporter.ReportPendingResultOnce();

                // Also runs in OnDisconnect, so leftover artifacts are cleared at both ends of a
                // session.
                TempArtifactCleaner.Clean();

                // Runs in the background without being awaited, and the empty catch keeps any
                // failure from escaping the task; it is skipped entirely when the runtime mode
                // keeps macro artifacts.
                _ = Task.Run(() =>
                {
                    try
                    {
                        if (VellafenRuntimeMode.KeepMacroArtifacts) return;
                        new Core.MacroGeneration.MacroStorageService().CleanupOldMacros(1);
                    }
                    catch { }
                });

                // Neither purge is awaited, so connect does not wait for them to finish.
                CrossSessionEntityStore.Instance.PurgeExpiredAsync();
                PlanCache.PurgeExpiredAsync();

                InstallDiagnostics.LogSolidWorksInstallContext();

                var apiBase = VellafenApiBase.TryGetBaseUrl();
                // A missing URL only logs a warning and connect goes on, so the pane still loads
                // without sign-in or AI.
                if (string.IsNullOrWhiteSpace(apiBase))
                {
                    Logger.Warn("VELLAFEN hosted API URL is not configured (registry SOFTWARE\\VELLAFEN\\ApiBaseUrl, Vellafen.Api.json next to the add-in, or VELLAFEN_API_BASE_URL). Sign-in and AI require a valid URL.");
                }
                else
                {
                    Logger.Info($"VELLAFEN API base URL: {apiBase.Trim()}");
                }

                Logger.Info("========================================");
                Logger.Info("VELLAFEN Add-In: OnConnect() called");
                Logger.Info("========================================");

                // The constructor's Claim covers the normal case; a true result here means the
                // object was created on another thread, and connect continues after the warning.
                if (SolidWorksApartment.ClaimIfAnotherThreadDid())
                {
                    Logger.Warn("The add-in was created off the SolidWorks thread, so that thread opted out of eager COM cleanup only at connect.");
                }

                var assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                Logger.Info($"VELLAFEN Add-In assembly version: {assemblyVersion}");
                Logger.Info($"SolidWorks Version: {Application.Version}");
                Logger.Debug("Initializing add-in components...");

                // Load custom icon from embedded resources using IconLoader
                var customIcon = IconLoader.GetVellafenIcon();
                // A null icon is still placed in the spec, so the pane falls back to a default
                // icon.
                if (customIcon == null)
                {
                    Logger.Warn("Failed to load custom icon - task pane will use default icon");
                }
                else
                {
                    Logger.Info("Custom icon loaded successfully for task pane");
                }

                var taskPaneSpec = new TaskPaneSpec
                {
                    Title = "VELLAFEN",
                    Tooltip = "VELLAFEN AI",
                    Icon = customIcon
                };

                // Throwing here is caught below, logged and rethrown, so SolidWorks sees the load
                // fail before any guard or pane is created.
                var swApp = Application.Sw as SolidWorks.Interop.sldworks.SldWorks
                    ?? throw new System.InvalidOperationException(
                        "SolidWorks did not expose an ISldWorks instance to the add-in; VELLAFEN cannot start.");

                // Both objects are kept in fields so OnDisconnect can dispose the watcher and
                // restore the save-reminder preference.
                _sessionLeftovers = Vellafen.FeatureEngine.Platform.SessionLeftovers.Watch(
                    swApp,
                    line => Logger.Warn("[SolidWorksSession] " + line));
                _saveReminderGuard = SaveReminderPreferenceGuard.SuppressForSession(swApp);

                // The settled clock runs until SolidWorks reports that its
                // startup process has completed.
                _loopClock = SolidWorksLoopClock.Start(
                    Vellafen.Shared.SolidWorksSettledGate.Shared,
                    () => swApp.StartupProcessCompleted);

                // The control reference is cached for status updates and for cancelling requests
                // at disconnect.
                _taskPane = CreateTaskPane<CopilotTaskPaneControl>(taskPaneSpec);

                // Get reference to the task pane control for UI updates
                _taskPaneControl = _taskPane.Control;

                _taskPane.Activated += _ => _taskPaneControl?.SyncToSolidWorksTaskPaneHost();

                // Registered through a static setter so the control can bring this pane forward
                // without holding the add-in.
                CopilotTaskPaneControl.SetPaneActivator(BringTaskPaneToFront);

                Logger.Info("Task pane created (empty WebView2 shell).");

                // Failures inside are caught and logged there, so connect still completes without
                // the pipeline.
                InitializeContextPipelineServices(swApp);

                CopilotTaskPaneControl.SetSolidWorksApp(swApp);
                // Runs after the SolidWorks instance has been handed to the control.
                _taskPaneControl?.ScheduleVersionCheck();

                Logger.Info("Add-in successfully loaded!");
                Logger.Debug($"Add-in GUID: {GetType().GUID}");
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to load add-in", ex);
                // Rethrowing makes SolidWorks treat the add-in as not loaded.
                throw; // Re-throw to let SolidWorks know the load failed
            }
        }

        /// <summary>
        /// Activates the VELLAFEN task pane so a pending update notice is visible.
        /// </summary>
        private void BringTaskPaneToFront()
        {
            try
            {
                // Returns quietly when called before connect has created the pane; any failure to
                // activate only logs a warning.
                if (_taskPane == null) return;
                _taskPane.IsActive = true;
                Logger.Info("Task pane activated so a pending update is actually visible.");
            }
            catch (Exception ex)
            {
                Logger.Warn("Could not activate the task pane for a pending update: " + ex.Message);
            }
        }

        public override void OnDisconnect()
        {
            try
            {
                Logger.Info("========================================");
                Logger.Info("VELLAFEN Add-In: OnDisconnect() called");
                Logger.Info("========================================");

                // The exit mark and the clean-end record come first, so a later failing cleanup
                // step, which skips every step after it, cannot stop the session being recorded as
                // ending cleanly.
                PluginUpdateService.MarkSolidWorksExiting();

                SessionSentinel.EndClean();

                Logger.Debug("Cleaning up add-in components...");

                // Restores the preference that connect suppressed for the session.
                _saveReminderGuard?.Restore();
                _saveReminderGuard = null;
                _sessionLeftovers?.Dispose();
                _sessionLeftovers = null;
                _loopClock?.Dispose();
                _loopClock = null;

                // Outstanding requests are cancelled before the pane they report to is disposed.
                _taskPaneControl?.CancelInFlightRequests();

                // Dispose the task pane
                if (_taskPane is IDisposable disposablePane)
                {
                    // The pane is disposed only if it implements IDisposable; otherwise this step
                    // is skipped.
                    disposablePane.Dispose();
                    Logger.Debug("Task pane disposed.");
                }

                // Dispose ContextPipelineManager
                if (_contextPipelineManager != null)
                {
                    // The handler is detached before disposal so the manager no longer refers to
                    // this add-in, and the field is cleared so later code sees no manager.
                    _contextPipelineManager.StatusChanged -= OnContextPipelineStatusChanged;
                    _contextPipelineManager.Dispose();
                    _contextPipelineManager = null;
                }

                Vellafen.FeatureEngine.Serialization.FlexibleCoercionTelemetry.OnCoercion = null;
                // The logger factory is disposed after the pipeline manager that was built with
                // it.
                _loggerFactory?.Dispose();

                TempArtifactCleaner.Clean();
                DrawingSnapshotStore.InAppData().Empty();
                DiagnosticsUploader.Stop();
                ObservabilityClient.LogSessionDelivery();

                Logger.Info("Add-in successfully unloaded!");

                // Telemetry shuts down last, after the final log lines and the session delivery
                // report.
                VellafenTelemetry.Shutdown();
            }
            catch (Exception ex)
            {
                Logger.Error("Error during add-in unload", ex);
            }
        }

        /// <summary>
        /// Initialize ContextPipeline services at add-in startup
        /// This runs on the UI thread, so all SolidWorks COM calls are valid.
        /// </summary>
        private void InitializeContextPipelineServices(SolidWorks.Interop.sldworks.SldWorks swApp)
        {
            // Errors here are logged and not rethrown, so connect goes on without the context
            // pipeline.
            Logger.Info("InitializeContextPipelineServices called");
            try
            {
                Logger.Info("Initializing lightweight live-CAD context services...");

                Logger.Debug("Creating LoggerFactory...");
                // Console output is limited to Information and above, and a file provider is added
                // beside it.
                _loggerFactory = LoggerFactory.Create(builder =>
                {
                    builder.AddSimpleConsole(options =>
                    {
                        options.IncludeScopes = true;
                        options.SingleLine = true;
                        options.TimestampFormat = "HH:mm:ss ";
                        options.ColorBehavior = Microsoft.Extensions.Logging.Console.LoggerColorBehavior.Enabled;
                    }).SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Information);
                    // Add Vellafen.log fallback so ILogger-based library logging is not lost
                    // when Console/Debug output does not reach the add-in's log file.
                    builder.AddProvider(new Core.Bridge.FileLoggerProvider());
                });

                // Set StaticLogger with the ILogger
                Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core.StaticLogger.SetLogger(_loggerFactory.CreateLogger("Vellafen.ContextPipeline"));
                // The static logger is set before the manager is created, so pipeline code logs
                // through this factory from the start.
                Logger.Debug("LoggerFactory created");

                Logger.Debug("Creating ContextPipelineManager...");
                _contextPipelineManager = new ContextPipelineManager(swApp, _loggerFactory);
                Logger.Debug("ContextPipelineManager created");

                // Subscribe to status changes to update UI
                _contextPipelineManager.StatusChanged += OnContextPipelineStatusChanged;
                Logger.Info("Subscribed to StatusChanged event");

                // Handing the manager to the control through a static setter makes it reachable
                // from the pane.
                CopilotTaskPaneControl.SetContextPipelineManager(_contextPipelineManager);
                Logger.Info("ContextPipelineManager set on CopilotTaskPaneControl");

                // Fire-and-forget — MUST run on the UI thread. In-process SolidWorks COM requires the STA.
                Logger.Info("Starting lightweight context initialization on UI thread...");
                // The task is discarded on purpose; its own catch logs any failure, so nothing is
                // left unobserved.
                _ = InitializeContextPipelineOnUiThreadAsync(_contextPipelineManager);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to initialize ContextPipeline services", ex);
            }
        }

        /// <summary>
        /// Get the ContextPipelineManager instance (for CAD agents)
        /// </summary>
        public ContextPipelineManager? GetContextPipelineManager()
        {
            // Returns null before connect has built the manager, if building it failed, or after
            // disconnect.
            return _contextPipelineManager;
        }

        /// <summary>
        /// Initialize ContextPipeline on UI thread (synchronous COM calls required)
        /// </summary>
        private static async System.Threading.Tasks.Task InitializeContextPipelineOnUiThreadAsync(ContextPipelineManager manager)
        {
            try
            {
                // ConfigureAwait(true) resumes on the captured context; a false result only logs a
                // warning.
                var success = await manager.InitializeAsync().ConfigureAwait(true); // Stay on UI thread for SolidWorks COM
                if (success)
                {
                    Logger.Info("Lightweight context services initialized successfully");
                }
                else
                {
                    Logger.Warn("Lightweight context services initialization failed - some agent features may be unavailable");
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error initializing ContextPipeline services", ex);
            }
        }

        /// <summary>
        /// Handle ContextPipeline status changes (update UI on main thread)
        /// </summary>
        private void OnContextPipelineStatusChanged(object? sender, ContextPipelineManager.IndexingStatus status)
        {
            try
            {
                // Events whose sender is not a ContextPipelineManager are ignored, and any UI
                // error is logged instead of being thrown back into the event raiser.
                if (sender is not ContextPipelineManager manager) return;
                _taskPaneControl?.UpdateIndexingStatus(status, manager.StatusMessage);
            }
            catch (Exception ex)
            {
                Logger.Error("Error updating indexing status in UI", ex);
            }
        }
    }
