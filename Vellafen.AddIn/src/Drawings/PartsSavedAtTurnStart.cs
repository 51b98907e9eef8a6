using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Utils;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// Remembers, per request id, which open sheet-metal parts were saved when a turn started, so
    /// the ones the turn left modified can be reported when it ends. Fail-soft: a read the host
    /// cannot answer is logged and read as nothing to report.
    /// </summary>
    internal sealed class PartsSavedAtTurnStart
    {
        private static readonly TimeSpan ReadBudget = TimeSpan.FromSeconds(10);

        private readonly ISolidWorksThreadDispatcher _thread;
        private readonly Func<ISldWorks?> _solidWorks;
        /// <summary>
        /// Request ids are matched ordinally, so ids differing only in case are separate turns.
        /// </summary>
        private readonly ConcurrentDictionary<string, IReadOnlyList<SavedSheetMetalPart>> _byTurn
            = new(StringComparer.Ordinal);

        public PartsSavedAtTurnStart(ISolidWorksThreadDispatcher thread, Func<ISldWorks?> solidWorks)
        {
            _thread = thread ?? throw new ArgumentNullException(nameof(thread));
            _solidWorks = solidWorks ?? throw new ArgumentNullException(nameof(solidWorks));
        }

        /// <summary>
        /// Snapshot the saved sheet-metal parts open at the start of the turn; if none can be read,
        /// nothing is remembered for this request.
        /// </summary>
        public void Remember(string requestId)
        {
            // A null or empty request id has no snapshot to key, so nothing is read.
            if (string.IsNullOrEmpty(requestId))
                return;

            var saved = Read(SavedSheetMetalParts.OpenIn, "at the start of the turn");
            // An empty read replaces any earlier snapshot for this id instead of leaving a stale
            // one behind.
            if (saved.Count > 0)
                _byTurn[requestId] = saved;
            else
                _byTurn.TryRemove(requestId, out _);
        }

        /// <summary>
        /// The parts saved at the start of the turn that are now modified, as user-facing text.
        /// </summary>
        public IReadOnlyList<LocalizedText> LeftModified(string requestId)
            => ModifiedSince(requestId).Select(SavedSheetMetalParts.LeftModified).ToList();

        /// <summary>
        /// The same question with the parts kept. The snapshot for the request is consumed.
        /// </summary>
        public IReadOnlyList<SavedSheetMetalPart> ModifiedSince(string requestId)
        {
            // TryRemove both reads and consumes the snapshot, so a second call for the same
            // request returns empty.
            if (!string.IsNullOrEmpty(requestId)
                && _byTurn.TryRemove(requestId, out var saved))
            {
                return Read(
                    swApp => SavedSheetMetalParts.NowModified(swApp, saved),
                    "before the answer");
            }

            return [];
        }

        /// <summary>
        /// The given model was saved by this add-in itself: drop it from the snapshot so its save
        /// is not reported, and keep every other part snapshotted at the turn start.
        /// </summary>
        public void Told(string requestId, string? modelPath)
        {
            // Without a snapshot for the request there is nothing to drop, and no empty entry is
            // created.
            if (string.IsNullOrEmpty(requestId) || !_byTurn.TryGetValue(requestId, out var saved))
                return;

            // Paths are compared ignoring case, so a model path reported with different casing
            // still drops the matching part.
            var kept = saved.Where(
                part => !string.Equals(part.Path, modelPath, StringComparison.OrdinalIgnoreCase)).ToList();
            // An emptied snapshot is removed rather than stored, so the dictionary only ever holds
            // non-empty lists.
            if (kept.Count > 0)
                _byTurn[requestId] = kept;
            else
                _byTurn.TryRemove(requestId, out _);
        }

        /// <summary>
        /// Drops the remembered snapshot without reading it.
        /// </summary>
        public void Forget(string requestId)
        {
            if (!string.IsNullOrEmpty(requestId))
                _byTurn.TryRemove(requestId, out _);
        }

        /// <summary>
        /// Runs the read on the SolidWorks thread within <see cref="ReadBudget"/>; a timeout or
        /// failure is logged and read as empty.
        /// </summary>
        private IReadOnlyList<SavedSheetMetalPart> Read(
            Func<ISldWorks, IReadOnlyList<SavedSheetMetalPart>> read, string when)
        {
            var swApp = _solidWorks();
            // With no SolidWorks instance there is nothing to read, and nothing is logged.
            if (swApp is null)
                return [];

            try
            {
                // Both the timeout and failure callbacks log and return empty, so a turn end never
                // waits past ten seconds on the host.
                return DrawingHostCall.RunWithin(_thread,
                    "reading which open sheet-metal parts were saved " + when, ReadBudget,
                    () => read(swApp),
                    why => Unread(when, why), why => Unread(when, why));
            }
            catch (Exception ex)
            {
                // Any exception from the dispatch is logged with its type and message and treated
                // as nothing to report.
                return Unread(when, ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static IReadOnlyList<SavedSheetMetalPart> Unread(string when, string why)
        {
            Logger.Warn(
                $"[Drawings] which open sheet-metal parts were saved could not be read {when} ({why}); " +
                "a part SolidWorks marks modified during the turn is not explained in the answer.");
            return [];
        }
    }
}
