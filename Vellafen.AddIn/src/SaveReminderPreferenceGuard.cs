using System;
using System.Collections.Generic;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core
{
    /// <summary>
    /// Holds the SolidWorks Save Reminder off for the life of a VELLAFEN session, provided the
    /// account has not asked to keep it and SolidWorks auto-save is on.
    ///
    /// The preference is put back as it was on disconnect; if the process dies outright the
    /// SolidWorks default comes back instead.
    /// </summary>
    internal sealed class SaveReminderPreferenceGuard
    {
        internal const string SaveReminderKeptBecauseAutoSaveIsOff = "SolidWorks auto-save is OFF, so VELLAFEN left the Save Reminder ENABLED: with auto-save off the reminder is the only protection for unsaved work if SolidWorks stops during a run. Turn on auto-save (Tools > Options > Backup/Recover) and reload VELLAFEN to run without the reminder.";

        internal const string SaveReminderKeptByPreference = "SolidWorks Save Reminder left ENABLED because the account asks VELLAFEN to keep it.";

        private static readonly SystemOption<bool> SaveReminder =
            SystemOptions.Toggle(swUserPreferenceToggle_e.swSaveReminder);

        private static readonly SystemOption<bool> AutoSave =
            SystemOptions.Toggle(swUserPreferenceToggle_e.swAutoSave);

        private readonly ISldWorks _app;
        private readonly Action<string> _logInfo;
        private readonly Action<string> _logWarn;
        private readonly Func<bool> _userKeepsReminder;

        // Null unless this guard actually changed the value, to restore.
        private SystemOptionScope _suppressed;

        internal SaveReminderPreferenceGuard(
            ISldWorks app,
            Action<string> logInfo,
            Action<string> logWarn,
            Func<bool> userKeepsReminder)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            _logInfo = logInfo;
            _logWarn = logWarn;
            _userKeepsReminder = userKeepsReminder;
        }

        /// <summary>Turn the reminder off unless the user asked to keep it or auto-save is not verified on.</summary>
        internal void Suppress()
        {
            // The account preference wins before auto-save is even read, so no SolidWorks option
            // is read or written for that account.
            if (_userKeepsReminder())
            {
                _logInfo(SaveReminderKeptByPreference);
                return;
            }

            // Unknown auto-save state leaves the reminder alone; the read failure was already logged.
            bool? autoSaveProtects = AutoSaveProtectsUnsavedWork();
            // An unreadable auto-save state is not treated as off; nothing is logged here because
            // AutoSaveProtectsUnsavedWork already warned.
            if (!autoSaveProtects.HasValue)
            {
                return;
            }

            // Without auto-save the reminder is the only thing between an unsaved document and
            // the run being lost. It stays.
            if (!autoSaveProtects.Value)
            {
                _logInfo(SaveReminderKeptBecauseAutoSaveIsOff);
                return;
            }

            // The scope records the prior value; only a held scope is stored, so Restore writes
            // back only what this guard changed.
            SystemOptionScope scope = SystemOptionScope.TryHold(_app, out IReadOnlyList<SystemOptionFault> write,
                SaveReminder.To(false));
            if (scope == null)
            {
                // A write that did not take leaves the reminder ON — the same as not
                // suppressing at all.
                _logWarn($"SolidWorks Save Reminder was not suppressed, so SolidWorks may still prompt to save: {string.Join("; ", write)}");
                return;
            }

            _suppressed = scope;
            _logInfo("SolidWorks Save Reminder suppressed for this VELLAFEN session (auto-save verified ON); the user's value is put back on disconnect.");
        }

        /// <summary>Put it back if this guard changed it. Call on disconnect.</summary>
        internal void Restore()
        {
            // Cleared before Release so a second Restore, even after a failed release, does
            // nothing rather than writing again.
            SystemOptionScope held = _suppressed;
            if (held == null)
            {
                return;
            }

            _suppressed = null;
            IReadOnlyList<SystemOptionFault> faults = held.Release();
            if (faults.Count > 0)
            {
                _logWarn($"SolidWorks Save Reminder was not put back: {string.Join("; ", faults)}");
                return;
            }

            _logInfo("SolidWorks Save Reminder put back as the user had it.");
        }

        /// <summary>Factory that logs through VELLAFEN's logger and reads the account preference.</summary>
        internal static SaveReminderPreferenceGuard SuppressForSession(ISldWorks swApp)
        {
            var guard = new SaveReminderPreferenceGuard(
                swApp,
                Logger.Info,
                Logger.Warn,
                () => SaveReminderPreference.KeepEnabled);
            // Suppress runs inside the factory, so every guard it returns has already attempted
            // the change and only needs Restore on disconnect.
            guard.Suppress();
            return guard;
        }

        // null = unknown, which is NOT auto-save being off: the caller then leaves the
        // reminder as it was.
        private bool? AutoSaveProtectsUnsavedWork()
        {
            try
            {
                return AutoSave.ReadFrom(_app);
            }
            catch (Exception ex)
            {
                _logWarn($"SolidWorks auto-save could not be read ({ex.Message}), so VELLAFEN left the Save Reminder as it was.");
                return null;
            }
        }
    }
}
