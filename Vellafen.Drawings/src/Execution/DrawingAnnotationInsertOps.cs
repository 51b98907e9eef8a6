/*
 * Inserts notes, hole callouts, feature control frames, datum tags and surface finish symbols into
 * a SolidWorks drawing, and turns each outcome into a DrawingEditResult. Bad input becomes a
 * refusal, a null or rejected SolidWorks call becomes a failure, and success carries a message and
 * sometimes layout details. Each view-bound insertion opens an ActiveViewScope in a using block
 * and checks that it activated, then clears the selection. Where an edge is needed, a
 * caller-supplied selector picks it before the insert call. Each selector returns how many items
 * it selected. A zero count refuses hole callouts and datum tags, but only warns for tolerance
 * frames. Datum tags and tolerance frames are refused before touching the drawing when
 * GeometricTolerancePolicy is off.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution
{
    /// <summary>
    /// Placement of drawing annotations: general notes, hole callouts,
    /// geometric tolerance frames, datum tags and surface finish symbols.
    /// Each insertion validates its inputs, activates the view it belongs
    /// to and reports the outcome as a <see cref="DrawingEditResult"/>.
    /// Geometric tolerancing is only offered when
    /// <see cref="GeometricTolerancePolicy"/> enables it.
    /// </summary>
    public static class DrawingAnnotationInsertOps
    {
        /// <summary>
        /// Character height given to every inserted note, in metres.
        /// </summary>
        public const double NoteTextHeightMetres = 0.0035;

        /// <summary>
        /// Rotation given to every inserted note, in radians — it reads
        /// flat on the sheet.
        /// </summary>
        private const double NoteTextAngleRadians = 0;

        /// <summary>
        /// Returned by ReadCalloutText when SolidWorks gives no text or throws, so the callout
        /// headline can test for blank text.
        /// </summary>
        private const string EmptyText = "";

        /// <summary>
        /// <para>
        /// A single note on the active sheet.  <paramref name="sheetPosition"/>
        /// is the point on the sheet where the note's origin is to sit;
        /// only the first two ordinates are read.  When
        /// <paramref name="attachToViewName"/> is given, the named view is
        /// activated first so the note belongs to it.
        /// </para>
        /// <para>
        /// The placed note's position is read back and reported rather
        /// than assumed.
        /// </para>
        /// </summary>
        public static DrawingEditResult AddNote(
            IModelDoc2  drawingModelDoc,
            IDrawingDoc drawing,
            string      text,
            double[]    sheetPosition,
            string      attachToViewName)
        {
            // Both input checks run before any view is activated, so a refused note leaves the
            // drawing's active view unchanged.
            if (string.IsNullOrWhiteSpace(text))
                return DrawingEditResult.Refuse("add_drawing_note: the note text was empty");

            // Only indexes 0 and 1 are read, so a two-element array is enough and any Z ordinate
            // is ignored.
            if (sheetPosition is null || sheetPosition.Length < 2)
                return DrawingEditResult.Refuse("add_drawing_note: no sheet position was given");

            // The view is only activated when a name is given; with no name the note goes onto
            // whatever is active, and OwnerView is reported as the blank or null name that was
            // passed.
            if (!string.IsNullOrWhiteSpace(attachToViewName) && !drawing.ActivateView(attachToViewName))
                return DrawingEditResult.Fail(
                    "add_drawing_note: view '" + attachToViewName +
                    "' could not be activated, so the note would not have belonged to it");

            // Clears any earlier selection so it does not carry into the note that CreateText2
            // creates next.
            drawingModelDoc.ClearSelection2(true);

            // Z is passed as 0.0 because sheet positions are two-dimensional, and height and angle
            // come from the class constants.
            var note = drawing.CreateText2(
                text, sheetPosition[0], sheetPosition[1], 0.0,
                NoteTextHeightMetres, NoteTextAngleRadians) as INote;
            // The result is cast with "as", so an object that is not an INote is handled the same
            // as no object.
            if (note is null)
                return DrawingEditResult.Fail("add_drawing_note: CreateText2 returned no note");

            // Placement and the message use the position SolidWorks reports, not the requested
            // one, so a note SolidWorks moved is reported where it actually sits.
            var position = ReadNotePosition(note);
            if (position is null)
                return DrawingEditResult.Fail(
                    "add_drawing_note: SolidWorks created the note but its position could not be read back, so where it landed is unverified");

            // The message shows the position through Metres. A note read back at (0.12345, 0.2)
            // reads "at (0.1235, 0.2) m".
            return new DrawingEditResult
            {
                Success   = true,
                Message   = $"added note \"{Headline(text)}\" at ({Metres(position[0])}, {Metres(position[1])}) m",
                Note      = new NoteLayoutInfo
                {
                    Text      = text,
                    Position  = position,
                    OwnerView = attachToViewName,
                },
                Placement = SheetPlacement.At(position),
            };
        }

        /// <summary>
        /// A hole callout in <paramref name="viewName"/>, attached to the
        /// circular edge <paramref name="selectCircularEdges"/> selects.
        /// Thread callouts the new callout now repeats are removed and
        /// reported as warnings.
        /// </summary>
        public static DrawingEditResult AddHoleCallout(
            IModelDoc2            drawingModelDoc,
            IDrawingDoc           drawing,
            string                viewName,
            double[]              sheetPosition,
            Func<string, int>     selectCircularEdges)
        {
            // The using block disposes the scope on every return inside it, including the refusals
            // below, so activation and disposal always pair.
            using (var scope = ActiveViewScope.Activate(drawing, viewName, null))
            {
                if (!scope.Activated)
                    return DrawingEditResult.Fail("add_hole_callout: view '" + viewName + "' could not be activated");

                // The position is checked after activation, unlike in AddNote, so a missing
                // position still activates and then disposes the view scope.
                if (sheetPosition is null || sheetPosition.Length < 2)
                    return DrawingEditResult.Refuse("add_hole_callout: no sheet position was given");

                drawingModelDoc.ClearSelection2(true);
                // The selection was just cleared, so the only selected items are the ones the
                // selector picked. AddHoleCallout2 attaches to that selection, and a count of zero
                // means nothing to attach to.
                if (selectCircularEdges(viewName) == 0)
                    return DrawingEditResult.Refuse(
                        "add_hole_callout: no circular edge could be selected in '" + viewName +
                        "' — a hole callout must attach to one, and this view exposes none");

                // HoleCallout indexes sheetPosition without checking it, which relies on the
                // length check above.
                var callout = HoleCallout(drawing, sheetPosition);
                if (callout is null)
                    return DrawingEditResult.Fail(
                        "add_hole_callout: AddHoleCallout2 returned no callout — the selected edge is not recognised as a hole");

                // The Id and value are captured before thread callouts are removed below, so the
                // new callout's details are read first.
                var created     = CreatedDimension.Of(callout);
                var calloutText = ReadCalloutText(callout);
                var warnings    = new List<string>();
                // Runs only after the callout exists. The returned count feeds the message, and
                // any problems found are appended to warnings, which the result returns.
                int removed     = StatedThreadCallouts.RemoveWhereTheCalloutInStatesThem(
                    drawingModelDoc, viewName,
                    DrawingViewWalk.ModelViewsOnCurrentSheet(drawing, null),
                    warnings);

                // When ReadCalloutText fell back to the empty string, the message says SolidWorks
                // reported no text instead of quoting an empty headline.
                var headline = string.IsNullOrWhiteSpace(calloutText)
                    ? "added a hole callout in '" + viewName + "' (SolidWorks reported no callout text)"
                    : $"added hole callout \"{Headline(calloutText)}\" in '{viewName}'";

                // A value that cannot be read becomes null here and leaves ValueMm null; otherwise
                // it is converted from metres to millimetres.
                double? valueM = ComReadExtensions.OrNull<double>(created.ValueM());

                return new DrawingEditResult
                {
                    Success   = true,
                    Message   = headline + (removed > 0 ? $"; removed {removed} thread callout(s) it now repeats" : ""),
                    Warnings  = warnings,
                    Dimension = new DimensionLayoutInfo
                    {
                        DimensionId = created.Id,
                        ValueMm     = valueM.HasValue ? UnitConvert.MetersToMm(valueM.Value) : (double?)null,
                        Text        = calloutText,
                        OwnerView   = viewName,
                    },
                };
            }
        }

        /// <summary>
        /// <para>
        /// A feature control frame in <paramref name="viewName"/> at a
        /// sheet position, stating the characteristic, the tolerance value
        /// and the datum letters.  The frame values are written through
        /// <see cref="GtolFrameWriter"/>; a refused write is reported as
        /// a failure.
        /// </para>
        /// <para>
        /// <paramref name="attachToFeature"/> selects the edges the frame
        /// attaches to.  Null leaves the frame unattached; a selector that
        /// finds nothing leaves it floating with a warning.
        /// </para>
        /// </summary>
        public static DrawingEditResult AddGeometricTolerance(
            IModelDoc2            drawingModelDoc,
            IDrawingDoc           drawing,
            string                viewName,
            double[]              sheetPosition,
            string                characteristic,
            string                toleranceValue,
            IReadOnlyList<string> datums,
            bool                  diameterZone      = false,
            string                materialCondition = null,
            Func<string, int>     attachToFeature   = null)
        {
            // The policy gate comes first, so with tolerancing off no view is activated and no
            // selection is cleared.
            if (!GeometricTolerancePolicy.IsEnabled())
                return DrawingEditResult.Refuse(
                    "geometric tolerancing is off in this build — VELLAFEN does not place datum feature symbols, feature control frames or datum targets; state the control in a note or add it in SolidWorks");

            // The scope covers the whole insertion, so the frame is created while the named view
            // is active.
            using (var scope = ActiveViewScope.Activate(drawing, viewName, null))
            {
                if (!scope.Activated)
                    return DrawingEditResult.Fail("add_geometric_tolerance: view '" + viewName + "' could not be activated");

                if (sheetPosition is null || sheetPosition.Length < 2)
                    return DrawingEditResult.Refuse("add_geometric_tolerance: no sheet position was given");

                // The characteristic name must map to a SolidWorks symbol. Otherwise the refusal
                // lists the accepted vocabulary from GtolSymbols.
                if (!GtolSymbols.TryCharacteristic(characteristic, out swGtolGeomCharSymbol_e symbol))
                    return DrawingEditResult.Refuse(
                        $"add_geometric_tolerance: '{characteristic}' is not a control characteristic SolidWorks can draw — " +
                        $"use one of {GtolSymbols.CharacteristicVocabulary}");

                if (string.IsNullOrWhiteSpace(toleranceValue))
                    return DrawingEditResult.Refuse("add_geometric_tolerance: no tolerance zone was given");

                // Clearing before the selector means the frame can only pick up the edges the
                // selector chooses.
                drawingModelDoc.ClearSelection2(true);
                // With no selector, attached stays 0. The message and warning logic below
                // distinguish that case by testing the selector for null, not the count.
                int attached = attachToFeature != null ? attachToFeature(viewName) : 0;

                var gtol = GtolFrameWriter.Insert(drawingModelDoc);
                if (gtol is null)
                    return DrawingEditResult.Fail("add_geometric_tolerance: InsertGtol returned no frame");

                // The trimmed value goes into the frame and both messages, so surrounding spaces
                // never reach SolidWorks.
                var value = toleranceValue.Trim();
                // Material condition text is mapped through GtolSymbols. The datum list is
                // converted by GtolFrameWriter.Datums into the form the frame expects.
                var frame = new GtolFrame(
                    symbol, value, diameterZone,
                    GtolSymbols.MaterialCondition(materialCondition),
                    "", false, swGtolMatCondition_e.swMcNONE)
                {
                    Datums = GtolFrameWriter.Datums(datums),
                };

                // Writes the frame values at index 1. For value "0.05" and datums ["A", "B"], a
                // refusal reads "refused the frame values '0.05' | A B". With no datums, TrimEnd
                // removes the trailing space.
                if (!GtolFrameWriter.Write(gtol, 1, frame))
                    return DrawingEditResult.Fail(
                        "add_geometric_tolerance: SolidWorks refused the frame values " +
                        ("'" + value + "' " + DatumSuffix(datums)).TrimEnd());

                // Reached only when the values were accepted, so only a fully written frame is
                // moved to the requested position.
                gtol.SetPosition(sheetPosition[0], sheetPosition[1], 0.0);

                // For "flatness", "0.05" and no datums, the message starts "added flatness 0.05".
                // The suffix is empty with no selector, ", attached to its feature" when it
                // selected something, and ", floating" when it selected nothing.
                var result = new DrawingEditResult
                {
                    Success = true,
                    Message = $"added {characteristic} {value} {DatumSuffix(datums)}".TrimEnd() +
                              " in '" + viewName + "'" +
                              (attachToFeature == null ? "" : attached > 0 ? ", attached to its feature" : ", floating"),
                };

                // A warning, not a failure: the frame exists and carries correct values but has no
                // leader. A null selector never triggers it.
                if (attachToFeature != null && attached == 0)
                    result.Warnings.Add(
                        "add_geometric_tolerance: the frame in '" + viewName +
                        "' states a control for a feature the view shows no edge for, so it sits beside the view with no leader — attach it in SolidWorks before release");

                return result;
            }
        }

        /// <summary>
        /// A datum feature symbol in <paramref name="viewName"/>, attached
        /// to the edge <paramref name="selectAttachableEdge"/> selects and
        /// moved to <paramref name="sheetPosition"/> when one is given.
        /// </summary>
        public static DrawingEditResult AddDatumTag(
            IModelDoc2        drawingModelDoc,
            IDrawingDoc       drawing,
            string            viewName,
            double[]          sheetPosition,
            string            label,
            Func<string, int> selectAttachableEdge)
        {
            // Same gate as for tolerance frames, checked before the view is activated.
            if (!GeometricTolerancePolicy.IsEnabled())
                return DrawingEditResult.Refuse(
                    "geometric tolerancing is off in this build — VELLAFEN does not place datum feature symbols, feature control frames or datum targets; state the control in a note or add it in SolidWorks");

            using (var scope = ActiveViewScope.Activate(drawing, viewName, null))
            {
                if (!scope.Activated)
                    return DrawingEditResult.Fail("add_datum_tag: view '" + viewName + "' could not be activated");

                // The label check runs after activation, so a blank label still activates and
                // disposes the view scope.
                if (string.IsNullOrWhiteSpace(label))
                    return DrawingEditResult.Refuse("add_datum_tag: no datum label was given");

                drawingModelDoc.ClearSelection2(true);
                // InsertDatumTag2 attaches to the current selection, so without a selected edge
                // there is nothing for the tag to sit on.
                if (selectAttachableEdge(viewName) == 0)
                    return DrawingEditResult.Refuse(
                        "add_datum_tag: '" + viewName +
                        "' exposes no edge a datum can attach to — a datum feature symbol must sit on a surface, an edge or a dimension");

                // The tag is created from the selection made just above, and its letter is written
                // in the same call.
                var (tag, letterWritten) = DatumTag(drawingModelDoc, label);
                if (tag is null)
                    return DrawingEditResult.Fail(
                        "add_datum_tag: InsertDatumTag2 returned no tag for the selected edge in '" + viewName + "'");

                // At this point the tag already exists in the drawing. Only the label write
                // failed, and the failure message says so.
                if (!letterWritten)
                    return DrawingEditResult.Fail(
                        "add_datum_tag: the tag was created but SolidWorks refused the label '" + label + "'");

                // Unlike the other annotations, position is optional here. A null or short array
                // leaves the tag where SolidWorks placed it.
                if (sheetPosition != null && sheetPosition.Length >= 2)
                {
                    // If no IAnnotation comes back, the move is skipped silently and the result
                    // still reports success.
                    if (tag.GetAnnotation() is IAnnotation annotation)
                        annotation.SetPosition(sheetPosition[0], sheetPosition[1], 0.0);
                }

                return new DrawingEditResult
                {
                    Success = true,
                    Message = $"added datum {label} in '{viewName}'",
                };
            }
        }

        /// <summary>
        /// A machining-required surface finish symbol in
        /// <paramref name="viewName"/> stating <paramref name="roughness"/>
        /// as the maximum roughness, placed without a leader.
        /// </summary>
        public static DrawingEditResult AddSurfaceFinish(
            IModelDoc2  drawingModelDoc,
            IDrawingDoc drawing,
            string      viewName,
            double[]    sheetPosition,
            string      roughness)
        {
            // No selector is used, so the symbol is placed freely at the sheet position inside the
            // active view.
            using (var scope = ActiveViewScope.Activate(drawing, viewName, null))
            {
                if (!scope.Activated)
                    return DrawingEditResult.Fail("add_surface_finish: view '" + viewName + "' could not be activated");

                if (sheetPosition is null || sheetPosition.Length < 2)
                    return DrawingEditResult.Refuse("add_surface_finish: no sheet position was given");

                if (string.IsNullOrWhiteSpace(roughness))
                    return DrawingEditResult.Refuse("add_surface_finish: no roughness value was given");

                drawingModelDoc.ClearSelection2(true);

                // Only the maximum-roughness text slot is filled, and the lay symbol is swSFNone,
                // so the symbol shows a machining-required mark with one value.
                var finish = new SurfaceFinish(
                    swSFSymType_e.swSFMachining_Req,
                    swSFLaySym_e.swSFNone,
                    new Dictionary<swSurfaceFinishSymbolText_e, string>
                    {
                        [swSurfaceFinishSymbolText_e.swSFSymbolMaximumRoughness] = roughness,
                    });

                // swNO_LEADER means the symbol is not tied to an edge, so sheetPosition alone
                // decides where it appears.
                var result = SurfaceFinishWriter.Insert(
                    drawingModelDoc, finish, swLeaderStyle_e.swNO_LEADER, sheetPosition);

                if (result.Symbol is null)
                    return DrawingEditResult.Fail("add_surface_finish: InsertSurfaceFinishSymbol3 returned no symbol");

                return new DrawingEditResult
                {
                    Success = true,
                    Message = $"added surface finish {roughness} in '{viewName}'",
                };
            }
        }

        /// <summary>
        /// Builds the text after the tolerance value in messages. ["A", " ", "B"] gives "| A B"
        /// because blank entries are dropped. A list of only blank entries still yields the bar
        /// with nothing after it.
        /// </summary>
        private static string DatumSuffix(IReadOnlyList<string> datums)
        {
            // An empty or null list yields "", and callers then trim the trailing space from their
            // message.
            if (datums is null || datums.Count <= 0) return "";
            return "| " + string.Join(" ", datums.Where(d => !string.IsNullOrWhiteSpace(d)));
        }

        /// <summary>
        /// Insert a hole callout at the sheet position, attached to the
        /// currently-selected hole edge.  Returns null when SolidWorks
        /// creates none.
        /// </summary>
        public static SolidWorks.Interop.sldworks.IDisplayDimension HoleCallout(
            SolidWorks.Interop.sldworks.IDrawingDoc drawing,
            double[]                                sheetPosition)
        {
            // The caller must supply at least two ordinates and must have selected the hole edge
            // first. A returned object that is not an IDisplayDimension becomes null.
            return drawing.AddHoleCallout2(sheetPosition[0], sheetPosition[1], 0.0)
                as SolidWorks.Interop.sldworks.IDisplayDimension;
        }

        /// <summary>
        /// Insert a datum identification symbol through IModelDoc2 and
        /// write its letter.  Returns the tag and whether SolidWorks
        /// accepted the label write.
        /// </summary>
        public static (SolidWorks.Interop.sldworks.IDatumTag Tag, bool LetterWritten) DatumTag(
            SolidWorks.Interop.sldworks.IModelDoc2 drawingModelDoc,
            string                                 label)
        {
            // Inserts at the current selection, so the caller selects the edge first. A null tag
            // returns (null, false) without attempting the label.
            var tag = drawingModelDoc.InsertDatumTag2() as SolidWorks.Interop.sldworks.IDatumTag;
            if (tag is null) return (null, false);

            // LetterWritten is the result of SetLabel, which lets AddDatumTag tell a refused label
            // apart from a missing tag.
            return (tag, tag.SetLabel(label));
        }

        /// <summary>
        /// Returns only X and Y, or null when the annotation, its position or fewer than two
        /// ordinates are missing. Any exception also gives null, which AddNote reports as a
        /// failure.
        /// </summary>
        private static double[] ReadNotePosition(INote note)
        {
            try
            {
                if (note.GetAnnotation() is IAnnotation annotation
                    && annotation.GetPosition() is double[] position
                    && position.Length >= 2)
                {
                    // A new array is built so that only the sheet X and Y reach NoteLayoutInfo and
                    // SheetPlacement.
                    return new[] { position[0], position[1] };
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the callout's text at index 0. A null result or an exception both give
        /// EmptyText, so the caller only needs a blank-string test.
        /// </summary>
        private static string ReadCalloutText(IDisplayDimension callout)
        {
            try
            {
                return callout.GetText(0) ?? EmptyText;
            }
            catch
            {
                return EmptyText;
            }
        }

        /// <summary>
        /// Shortens note and callout text for messages by passing a limit of 32 to
        /// DrawingText.Truncate. The full text still goes into the layout info.
        /// </summary>
        private static string Headline(string text) => DrawingText.Truncate(text, 32);

        /// <summary>
        /// At most four decimals, with trailing zeros dropped and a culture-independent decimal
        /// point: 0.12345 gives "0.1235" and 0.1 gives "0.1".
        /// </summary>
        private static string Metres(double value) =>
            value.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
