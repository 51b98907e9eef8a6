namespace Vellafen.FeatureEngine.Context
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SolidWorks.Interop.sldworks;
    using SolidWorks.Interop.swconst;
    using Vellafen.FeatureEngine.Contracts;

    /// <summary>
    /// Whether a document is open READ ONLY — and why writing into one, and then being refused at save, is worse than
    /// refusing to begin.
    /// </summary>
    /// <remarks>
    /// <para><c>IsOpenedViewOnly</c> is not a substitute: it answers a different question. The read-only state is
    /// read from the document's own attribute and never inferred from the access mode.</para>
    /// </remarks>
    public static class ReadOnlyDocumentGuard
    {
        /// <summary>The single way out the refusal offers, kept as one string so both wordings carry it.</summary>
        public const string Resolution =
            "Close the file wherever else it is open (another SolidWorks window or another program), then "
            + "reopen it here. Or save a copy under a new name with save_or_export and work on the copy.";

        /// <summary>
        /// Whether the document is read only, or <c>null</c> when SolidWorks said nothing.
        ///
        /// <para>A throw is <c>null</c> and NOT a clean read.</para>
        /// </summary>
        public static bool? IsOpenedReadOnly(IModelDoc2? doc)
        {
            // A null document is reported as not read only, so RefusalFor lets it through and the
            // absence is reported by the caller's own identity check.
            if (doc is null)
            {
                // No document means nothing can be read only and later work must fail. Its identity
                // precondition reports the absence rather than letting a nonsensical result through.
                return false;
            }

            try
            {
                return doc.IsOpenedReadOnly();
            }
            catch (Exception)
            {
                // Returning null rather than false here means that when SolidWorks fails to
                // answer, RefusalFor does not refuse, because only an explicit true refuses.
                return null;
            }
        }

        /// <summary>
        /// The refusal for a write verb: <c>null</c> when the document can be written, otherwise the message.
        ///
        /// <para>Names why writing is refused, never repairs it.</para>
        /// </summary>
        public static string? RefusalFor(IModelDoc2? doc)
        {
            // Only an explicit true refuses; both false and an unknown state let the write go
            // ahead.
            if (IsOpenedReadOnly(doc) != true) return null;
            return Refusal(RunDocumentBinding.IdentityOf(doc));
        }

        /// <summary>
        /// The same refusal, for the tool that was about to be served — unless the tool writes a COPY and so
        /// cannot touch the open one.
        ///
        /// Only <c>save_or_export</c> works on a copy, so only it may waive the refusal; naming the tool instead
        /// of passing a flag is deliberate — it keeps this class free of any reference to the tool that uses it.
        /// </summary>
        public static string? RefusalFor(IModelDoc2? doc, string toolName)
            => SavesACopy(toolName) ? null : RefusalFor(doc);

        /// <summary>
        /// The refusal text, fixed in one place so that every tool fails with <em>the same</em> words.
        ///
        /// <para>Deliberately not naming a component and not routing the caller to another tool: what is
        /// actually read only is decided by SolidWorks when it saves.</para>
        /// </summary>
        public static string Refusal(string documentLabel)
            => $"'{documentLabel}' is open read-only, so SolidWorks would accept a change now and refuse to save "
                + "it. Nothing was changed.";

        /// <summary><c>save_or_export</c> writes a COPY, so the open document's freeze is beside the point and
        /// refusing a save would serve no-one.</summary>
        private static bool SavesACopy(string toolName)
            => string.Equals(toolName, "save_or_export", StringComparison.OrdinalIgnoreCase);

    }

    /// <summary>
    /// Creation of the axis a hole is coaxial with, by selecting the two planes that intersect to define it.
    /// </summary>
    /// <remarks>
    /// <para>The axis is inserted only once two planes are selected; with fewer the insertion is not attempted.</para>
    /// </remarks>
    public static class ReferenceAxisFactory
    {
        /// <summary>The two planes whose intersection is <paramref name="axisLetter"/>'s axis.</summary>
        public static (string First, string Second)? DefaultPlanesForAxis(string axisLetter) =>
            StandardPlaneNames.PlanePairForAxis(axisLetter);

        /// <summary>
        /// The pair whose intersection is the hinge for a cut resting on <paramref name="planeName"/>.
        /// These are the two axes IN that plane, and therefore the only two a hole laid on it can be coaxial
        /// with by selecting a pair of planes.
        /// </summary>
        public static (string First, string Second)? HingeAxisLettersForPlane(string? planeName) =>
            planeName?.Trim().ToUpperInvariant() switch
            {
                "FRONT PLANE" => ("X", "Y"),
                "TOP PLANE" => ("X", "Z"),
                "RIGHT PLANE" => ("Y", "Z"),
                _ => null,
            };

        /// <summary>
        /// Create the axis for <paramref name="axisLetter"/> and select it. Returns the created axis's name.
        /// </summary>
        public static bool TryCreateAndSelectAxis(
            IModelDoc2? doc,
            string axisLetter,
            int mark,
            bool append,
            out string? createdAxisName)
        {
            createdAxisName = null;
            if (doc is null)
                return false;

            (string First, string Second)? planes = DefaultPlanesForAxis(axisLetter);
            if (planes is null)
                return false;

            try
            {
                // The planes are selected fresh with append off, so an earlier selection cannot
                // become a third entity in InsertAxis2.
                doc.ClearSelection2(true);
                if (!TrySelectPlane(doc, planes.Value.First, append: false)
                    || !TrySelectPlane(doc, planes.Value.Second, append: true))
                {
                    // A partial selection is cleared so that one stray plane does not leak into
                    // the next operation.
                    doc.ClearSelection2(true);
                    return false;
                }

                // The guard is taken before insertion so the new feature can be found by comparing
                // counts; InsertAxis2 can report success without actually adding a feature.
                FeatureCountGuard axisGuard = new(doc);
                bool inserted = doc.InsertAxis2(false);
                // The planes must be deselected before the new axis is selected, otherwise an
                // appended axis would join them.
                doc.ClearSelection2(true);
                if (!inserted || !axisGuard.FeatureWasAdded)
                    return false;

                string? axisName = axisGuard.FindNewFeatureName();
                if (string.IsNullOrEmpty(axisName))
                    return false;

                createdAxisName = axisName;
                // The axis selection is the only one that uses the caller's mark and append. Even
                // when this select fails, createdAxisName still names the axis that now exists.
                return TrySelectByType(doc, axisName, "AXIS", mark, append);
            }
            catch
            {
                // Clearing is best effort inside the catch, so a second failure cannot escape and
                // hide the false result.
                try { doc.ClearSelection2(true); } catch { }
                return false;
            }
        }

        /// <summary>Select a plane by name. Exposed so a caller can arrange a selection order deliberately.</summary>
        public static bool TrySelectPlane(IModelDoc2? doc, string planeName, bool append)
            => TrySelectByType(doc, planeName, "PLANE", mark: 0, append);

        private static bool TrySelectByType(IModelDoc2? doc, string name, string type, int mark, bool append)
        {
            try
            {
                // Callers have already checked doc for null; the null-forgiving operator relies on
                // that, and any throw is turned into false below.
                return doc!.Extension.SelectByID2(name, type, 0.0, 0.0, 0.0, append, mark, null, 0);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>One of the document display preferences this tool hides.</summary>
    public sealed record DisplayToggle(
        string Name,
        swUserPreferenceToggle_e Toggle,
        string Label)
    {
        /// <summary>The enum value as an <c>int</c>, which is what <c>SetUserPreferenceToggle</c> takes.</summary>
        public int Value => (int)Toggle;
    }

    /// <summary>
    /// Keeps the reference geometry in documents this tool created hidden, so it does not show in the save
    /// dialog's preview.
    ///
    /// <para>Edges are deliberately not switched off.</para>
    /// </summary>
    public static class ReferenceGeometryVisibility
    {
        /// <summary>
        /// One lock guards CreatedDocuments, which several tool calls can read and write
        /// concurrently.
        /// </summary>
        private static readonly object Gate = new();
        private static readonly List<CreatedDocument> CreatedDocuments = new();
        public static readonly DisplayToggle Sketches = new(
            "swDisplaySketches",
            swUserPreferenceToggle_e.swDisplaySketches,
            "sketches");
        /// <summary>
        /// Sketches is a shared field so it can be referred to on its own, and it also appears in
        /// this list so Hide covers it. Reference points show up twice, once for each enum value.
        /// </summary>
        public static readonly IReadOnlyList<DisplayToggle> DisplayToggles = new[]
        {
            new DisplayToggle("swDisplayPlanes", swUserPreferenceToggle_e.swDisplayPlanes, "planes"),
            new DisplayToggle("swDisplaySketchPlanes", swUserPreferenceToggle_e.swDisplaySketchPlanes, "sketch planes"),
            new DisplayToggle("swDisplayAxes", swUserPreferenceToggle_e.swDisplayAxes, "axes"),
            new DisplayToggle("swDisplayTemporaryAxes", swUserPreferenceToggle_e.swDisplayTemporaryAxes, "temporary axes"),
            new DisplayToggle("swDisplayOrigins", swUserPreferenceToggle_e.swDisplayOrigins, "origins"),
            new DisplayToggle("swDisplayCoordSystems", swUserPreferenceToggle_e.swDisplayCoordSystems, "coordinate systems"),
            Sketches,
            new DisplayToggle("swDisplayCurves", swUserPreferenceToggle_e.swDisplayCurves, "curves"),
            new DisplayToggle("swDisplayReferencePoints", swUserPreferenceToggle_e.swDisplayReferencePoints, "reference points"),
            new DisplayToggle("swDisplayReferencePoints2", swUserPreferenceToggle_e.swDisplayReferencePoints2, "reference points"),
            new DisplayToggle("swDisplayLiveSections", swUserPreferenceToggle_e.swDisplayLiveSections, "live section planes"),
            new DisplayToggle("swShowRefGeomName", swUserPreferenceToggle_e.swShowRefGeomName, "reference-geometry names"),
        };

        /// <summary>
        /// Remember that Vellafen made a document, and hide its reference geometry. Already-open documents retain
        /// their existing state.
        /// </summary>
        public static void NoteCreated(IModelDoc2? document)
        {
            if (document is null)
                return;

            // A document with no known identity is still hidden now, but it is not remembered, so
            // a later refresh will not hide it again.
            var identity = RunDocumentBinding.DocumentIdentityOf(document);
            if (identity.IsKnown)
            {
                lock (Gate)
                {
                    // Duplicates are skipped, so noting the same document twice keeps its first
                    // timestamp; that timestamp is what FileExistedBefore compares against.
                    if (!CreatedDocuments.Any(known => SameDocument(known, identity)))
                        CreatedDocuments.Add(new(identity, DateTime.UtcNow));
                }
            }

            Hide(document);
        }

        /// <summary>
        /// Conceal reference geometry that was shown again in any open document Vellafen created.
        /// </summary>
        public static void RefreshVellafenCreatedDocuments(ISldWorks? app)
        {
            // A tool call can run with no prior VellaFen-created document. Do not enumerate every open SolidWorks
            // document merely to discover there is nothing to conceal.
            bool any;
            // Only the count is read under the lock; the enumeration below runs unlocked, and
            // IsVellafenCreated takes the lock again for each document.
            lock (Gate) any = CreatedDocuments.Count > 0;
            if (!any || app is null) return;
            try
            {
                foreach (IModelDoc2 document in OpenDocument.All(app))
                    HideIfShownAgain(document);
            }
            catch { /* Preview liveness is cosmetic; never obstruct the result that was actually built. */ }
        }

        internal static void HideIfShownAgain(IModelDoc2? document)
        {
            if (document is null) return;
            try
            {
                // Documents are rewritten only when at least one toggle is showing, which avoids a
                // redraw on every refresh.
                if (IsVellafenCreated(document)
                    && DisplayToggles.Any(toggle => IsShown(document, toggle.Value)))
                    Hide(document);
            }
            catch { /* A document can close between enumeration and refresh. */ }
        }

        /// <summary>
        /// Conceal every toggle in <see cref="DisplayToggles"/> and redraw. Returns the toggles that did not end
        /// up hidden.
        /// </summary>
        public static IReadOnlyList<DisplayToggle> Hide(IModelDoc2? document)
        {
            if (document is null) return Array.Empty<DisplayToggle>();
            // Every toggle is set to false. Toggles whose read-back does not show hidden are
            // returned to the caller rather than thrown.
            var affected = Set(document, DisplayToggles.ToDictionary(toggle => toggle, _ => false));
            try { document.GraphicsRedraw2(); } catch { }
            return affected;
        }

        /// <summary>
        /// Give each wanted toggle its wanted state and return the toggles that did not take it. Every preference
        /// is verified by READING the document back: a write can succeed and still do nothing.
        /// </summary>
        public static IReadOnlyList<DisplayToggle> Set(IModelDoc2 document, IReadOnlyDictionary<DisplayToggle, bool> shown)
            => shown.Where(wanted => !Holds(document, wanted.Key, wanted.Value))
                .Select(wanted => wanted.Key)
                .ToList();

        private static bool Holds(IModelDoc2 document, DisplayToggle toggle, bool shown)
        {
            try
            {
                document.SetUserPreferenceToggle(toggle.Value, shown);
                return document.GetUserPreferenceToggle(toggle.Value) == shown;
            }
            catch { return false; }
        }

        private static bool IsShown(IModelDoc2 document, int toggle)
        {
            // A failed read counts as shown, so the refresh tries to hide again instead of
            // assuming the geometry is concealed.
            try { return document.GetUserPreferenceToggle(toggle); }
            catch { return true; }
        }

        internal static bool IsVellafenCreated(IModelDoc2? document)
        {
            DocumentIdentity identity = RunDocumentBinding.DocumentIdentityOf(document);
            if (!identity.IsKnown) return false;
            lock (Gate) return CreatedDocuments.Any(known => SameDocument(known, identity));
        }

        private static bool SameDocument(CreatedDocument created, DocumentIdentity open)
        {
            // A saved and an unsaved identity can still match when the document was saved after it
            // was noted; the file-time check then rejects a file that was already on disk
            // beforehand.
            if (!created.Identity.Matches(open)) return false;
            // Both unsaved or both saved is a match. A document noted before its first save still matches once
            // saved, unless its file already existed before it was noted.
            return string.IsNullOrEmpty(created.Identity.Path) == string.IsNullOrEmpty(open.Path)
                || (!string.IsNullOrEmpty(open.Path) && !FileExistedBefore(open.Path, created.NotedUtc));
        }

        private static bool FileExistedBefore(string path, DateTime notedUtc)
        {
            // The file counts as pre-existing only if it was created more than SaveClockTolerance
            // before it was noted, which allows for clock skew between noting and saving.
            try { return System.IO.File.Exists(path)
                && notedUtc - System.IO.File.GetCreationTimeUtc(path) > DiskCopyFreshness.SaveClockTolerance; }
            catch (Exception) { return true; } // Cannot prove this save created the file.
        }

        internal static void ClearCreatedDocuments() { lock (Gate) CreatedDocuments.Clear(); }

        private readonly record struct CreatedDocument(DocumentIdentity Identity, DateTime NotedUtc);

    }

    /// <summary>
    /// Which feature-tree nodes are ROUNDING features, recognised by their type name.
    /// </summary>
    public static class RoundingFeatures
    {
        /// <summary>
        /// Matching is by substring, so any type name that contains one of these words, such as a
        /// name containing "Round", is treated as rounding.
        /// </summary>
        private static readonly string[] TypeMarkers = { "Fillet", "Chamfer", "Draft", "Shell", "Round" };

        /// <summary>Whether a feature type name is one of the fillet, chamfer, draft, shell or round family.</summary>
        public static bool IsRounding(string? featureTypeName)
        {
            if (string.IsNullOrWhiteSpace(featureTypeName)) return false;
            foreach (string marker in TypeMarkers)
                if (featureTypeName.IndexOf(marker, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
