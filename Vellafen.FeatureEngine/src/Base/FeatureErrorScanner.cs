using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Vellafen.FeatureEngine.Audit;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Base
{
    /// <summary>
    /// Reads the post-rebuild error state of SolidWorks features.
    ///
    /// <para><see cref="FeatureHasBlockingError"/> asks SolidWorks directly — a single
    /// <c>GetErrorCode2</c> call on the feature itself. It is SolidWorks' own error flag for that
    /// feature.</para>
    ///
    /// <para>The <c>Scan</c> path uses <see cref="FeatureTreeErrorWalk"/> and carries the walk's
    /// completeness verdict and read log on the scan, so an incomplete walk is never reported as a
    /// clean tree.</para>
    /// </summary>
    public static class FeatureErrorScanner
    {
        /// <summary>Event type audited when <c>IFeature.GetErrorCode2</c> throws and the state is Unread.</summary>
        private const string ErrorStateUnreadEvent = "feature.error_state.unread";

        /// <summary>
        /// Reason text for an Unread error state.
        /// </summary>
        public const string ErrorStateUnread =
            "the feature's own error state could not be read (IFeature.GetErrorCode2 threw), so nothing confirms it rebuilt clean";

        /// <summary>
        /// Read the feature's own error state, distinguishing the outcomes
        /// (<see cref="FeatureErrorState"/>): rebuilt clean, rebuilt with a warning, blocking error,
        /// or a read that FAILED. Use this where absence of a verdict matters.
        /// </summary>
        public static FeatureErrorState ReadErrorState(IFeature feat, IModelDoc2 doc, out int errorCode)
        {
            errorCode = 0;
            if (feat == null || doc == null)
            {
                // A null feature or document returns NoFeature before any rebuild or read happens,
                // and errorCode stays 0.
                return FeatureErrorState.NoFeature;
            }

            // A deferred sketch edit leaves the feature's recorded error state stale until the model
            // rebuilds, so read it off a model that has actually rebuilt.
            RebuildDeferral.RebuildForReadBack(doc);

            try
            {
                errorCode = feat.GetErrorCode2(out bool bWarning);
                // A non-zero code with the warning flag set counts as a warning, not blocking;
                // only a non-zero code without the flag is Blocking. The code is still passed out
                // in both cases.
                return errorCode == 0
                    ? FeatureErrorState.Clean
                    : (bWarning ? FeatureErrorState.Warning : FeatureErrorState.Blocking);
            }
            catch (System.Exception ex)
            {
                // Unread, never Clean: a GetErrorCode2 that throws says nothing about whether the
                // feature rebuilt. Surface it to the audit stream.
                BuildDiagnostics.Log(ErrorStateUnreadEvent, new JsonObject
                {
                    ["member"] = "IFeature.GetErrorCode2",
                    ["fault"] = ex.GetType().Name,
                });
                // errorCode stays 0 here, the same as Clean, so callers tell the two apart by the
                // returned state, not by the code.
                return FeatureErrorState.Unread;
            }
        }

        /// <summary>
        /// True only when the feature reports a genuine BLOCKING error — SolidWorks' self-reported
        /// <c>ErrorCode</c> is non-zero and the warning flag is false. A rebuild WARNING is
        /// <b>not</b> blocking. False when it rebuilt clean, reported only a warning, or could not
        /// be read.
        /// </summary>
        public static bool FeatureHasBlockingError(IFeature feat, IModelDoc2 doc, out int errorCode) =>
            ReadErrorState(feat, doc, out errorCode) == FeatureErrorState.Blocking;

        public static bool FeatureHasBlockingError(IModelDoc2 doc, string featureName, out int errorCode)
        {
            errorCode = 0;
            var f = FindFeatureByName(doc, featureName);
            // A name that resolves to no feature returns false with errorCode 0, the same answer
            // as a clean rebuild.
            return f != null && FeatureHasBlockingError(f, doc, out errorCode);
        }

        /// <summary>
        /// Delete a named feature. <paramref name="absorbed"/> decides what happens to the sketch a
        /// body command (extrude/sweep/revolve/loft) absorbed into the feature:
        /// <see cref="AbsorbedSubFeatures.Remove"/> to remove it along with the feature, or
        /// <see cref="AbsorbedSubFeatures.Keep"/> to leave it in the model.
        /// </summary>
        public static void TryDeleteFeatureByName(IModelDoc2 doc, string featureName,
            AbsorbedSubFeatures absorbed = AbsorbedSubFeatures.Keep)
        {
            // Null document or blank name is a silent no-op; nothing is selected or reset.
            if (doc == null || string.IsNullOrWhiteSpace(featureName))
            {
                return;
            }

            // Options are worked out once and used by both attempts, so the retry treats absorbed
            // sketches the same way as the first try.
            int options = FeatureDeleteOptions.For(absorbed);

            // First attempt — select by name and delete.
            try
            {
                // Clears any prior selection so the delete acts only on this feature; SelectByID2
                // is called with append false as well.
                doc.ClearSelection2(true);
                if (doc.Extension.SelectByID2(featureName, "BODYFEATURE", 0, 0, 0, false, 0, null, 0))
                {
                    doc.Extension.DeleteSelection2(options);
                }
                // Clears again after the delete so no selection is left behind for the lookup or
                // for later commands.
                doc.ClearSelection2(true);
            }
            catch
            {
            }

            // The feature is gone — its name resolves to nothing — so the delete succeeded.
            var remaining = FindFeatureByName(doc, featureName);
            if (remaining == null)
            {
                return;
            }

            // It survived. Wind the model UI state back to neutral, then retry ONCE by selecting
            // the feature object itself.
            ModelUiStateReset.ToNeutral(doc);

            try
            {
                // Retry selects the feature object rather than its name, after the UI state reset,
                // and runs only once; a second failure leaves the feature in place with no signal,
                // so a caller that needs certainty looks the name up again.
                if (remaining.Select2(false, 0))
                {
                    doc.Extension.DeleteSelection2(options);
                }
                doc.ClearSelection2(true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Locate a feature by its exact tree name. Thin wrapper over
        /// <see cref="FeatureLookup.ByName"/>.
        /// </summary>
        public static IFeature FindFeatureByName(IModelDoc2 doc, string featureName) =>
            FeatureLookup.ByName(doc, featureName);

        /// <summary>
        /// Full post-rebuild error inventory of the whole tree. Thin translation over the shared
        /// <see cref="FeatureTreeErrorWalk"/>: the walk's incomplete verdict and read log are stored
        /// on the result, so a caller checks it before trusting "zero diagnostics".
        /// </summary>
        public static RebuildErrorScan Scan(IModelDoc2 doc)
        {
            // Passes int.MaxValue and 1 to the walk, with a 4000 cap; the incomplete flag and read
            // log come back beside the records, and both go onto the scan so an empty diagnostics
            // list alone never reads as a clean tree.
            var records = FeatureTreeErrorWalk.Collect(doc, int.MaxValue, FeatureTreeErrorWalk.MateDepth, out bool incomplete, out ComReadLog readLog, FeatureTreeErrorWalk.DefaultMaxVisited);
            var diagnostics = new List<RebuildDiagnostic>(records.Count);
            foreach (var r in records)
            {
                diagnostics.Add(new RebuildDiagnostic(
                    r.Name, r.TypeName, r.Code, r.IsWarning,
                    RebuildErrorClassifier.ClassifyOrigin(r.TypeName)));
            }
            return new RebuildErrorScan(diagnostics, incomplete, readLog);
        }
    }
}
