using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Reference;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.IO;

namespace Vellafen.Drawings.Execution
{
    /// <summary>
    /// What <see cref="IView"/> reports about one view, in SolidWorks's own vocabulary and its
    /// own units, every tri-state answer kept tri-state.
    /// </summary>
    /// <remarks>
    /// Carries the raw <c>swViewType_e</c> integer and the orientation name; their translation
    /// lives in <see cref="DrawingReadVocabulary"/>. Distances are metres on the sheet.
    /// </remarks>
    internal sealed class ViewComFacts
    {
        /// <summary>The raw <c>swViewType_e</c> value; 0 where the read could not be made.</summary>
        public int TypeRaw { get; set; }

        /// <summary>The SolidWorks orientation name of the view, or null.</summary>
        public string? OrientationName { get; set; }
        public string Name { get; set; } = "";
        /// <summary>Four doubles, metres: xmin, ymin, xmax, ymax.</summary>
        public double[]? OutlineMetres { get; set; }
        public double[]? PositionMetres { get; set; }

        /// <summary>The view's scale as a ratio.</summary>
        public double? ScaleDecimal { get; set; }

        /// <summary>Whether the view uses the sheet's scale; null where unreported.</summary>
        public bool? UseSheetScale { get; set; }
        public bool? UseParentScale { get; set; }

        /// <summary>The display mode's token; null where the read failed.</summary>
        public string? DisplayMode { get; set; }

        /// <summary>The model the view draws, or null where none is reported.</summary>
        public string? ReferencedModelPath { get; set; }
        public string? ReferencedConfiguration { get; set; }

        /// <summary>Read only for an assembly whose model is loaded; null otherwise.</summary>
        public bool? Exploded { get; set; }

        /// <summary>
        /// True where the view reported its drawn assembly's model as not loaded.
        /// </summary>
        public bool ModelUnloaded { get; set; }

        /// <summary>Whether the view is a flat-pattern view; null where the read failed.</summary>
        public bool? IsFlatPattern { get; set; }

        public string? BaseViewName { get; set; }
        /// <summary>The alignment relation name, null where none is set.</summary>
        public string? Alignment { get; set; }
        public double? AngleRadians { get; set; }
        public string? ProjectedFrom { get; set; }
        public bool? ProjectionArrow { get; set; }
    }

    /// <summary>
    /// Reads one <see cref="IView"/> into <see cref="ViewComFacts"/>, recording every failed
    /// read in the caller's diagnostics rather than throwing.
    /// </summary>
    internal static class ViewComReader
    {
        /// <summary>
        /// Everything this reader reads about a view.
        /// </summary>
        public static ViewComFacts Read(IView view, ICollection<string> diagnostics)
            => Describe(view, Identify(view, diagnostics), diagnostics);

        /// <summary>
        /// The view's name and type; a failed read leaves the name empty and the type 0.
        /// </summary>
        public static ViewComFacts Identify(IView view, ICollection<string> diagnostics)
        {
            var facts = new ViewComFacts();
            // The name is read first so each later fault message names the view; if it fails,
            // messages show an empty name.
            facts.Name = Reference(() => view.GetName2(), "GetName2", facts, diagnostics) ?? "";
            facts.TypeRaw = Value(() => view.Type, "Type", facts, diagnostics) ?? 0;
            return facts;
        }

        /// <summary>
        /// The view's orientation name and whether it is a flat pattern.
        /// </summary>
        public static ViewComFacts Recognise(IView view, ViewComFacts facts, ICollection<string> diagnostics)
        {
            facts.OrientationName = NullIfEmpty(Reference(() => view.GetOrientationName(), "GetOrientationName", facts, diagnostics));
            facts.IsFlatPattern = Value(() => view.IsFlatPatternView(), "IsFlatPatternView", facts, diagnostics);
            return facts;
        }

        /// <summary>
        /// <see cref="Recognise"/>'s reads and everything else, each read through its own try so
        /// one faulting member is one absence.
        /// </summary>
        public static ViewComFacts Describe(IView view, ViewComFacts facts, ICollection<string> diagnostics)
        {
            // Describe is called with Identify's result, so the name and type are already set and
            // are not read again.
            Recognise(view, facts, diagnostics);
            facts.OutlineMetres = Rect(Reference(() => view.GetOutline(), "GetOutline", facts, diagnostics));
            facts.PositionMetres = Point(Reference(() => view.Position, "Position", facts, diagnostics));
            facts.ScaleDecimal = Value(() => view.ScaleDecimal, "ScaleDecimal", facts, diagnostics);
            // UseSheetScale is read as an integer; only 0 and 1 map to an answer, and any other
            // value is kept as unknown rather than forced to true or false.
            facts.UseSheetScale = TriState(Value(() => view.UseSheetScale, "UseSheetScale", facts, diagnostics));
            facts.UseParentScale = Value(() => view.UseParentScale, "UseParentScale", facts, diagnostics);
            facts.DisplayMode = Reference(() => ViewDisplayModes.Token(view.GetDisplayMode2()), "GetDisplayMode2", facts, diagnostics);
            facts.ReferencedModelPath = NullIfEmpty(Reference(() => view.GetReferencedModelName(), "GetReferencedModelName", facts, diagnostics));
            facts.ReferencedConfiguration = NullIfEmpty(Reference(() => view.ReferencedConfiguration, "ReferencedConfiguration", facts, diagnostics));

            // Only an assembly can be exploded, and only a loaded one answers the question.
            facts.Exploded = !DrawsAnAssembly(facts) || !ItsModelIsLoaded(view, facts, diagnostics)
                ? null
                : Value(() => view.IsExploded(), "IsExploded", facts, diagnostics);
            facts.BaseViewName = NullIfEmpty(Reference(() => (view.GetBaseView() as IView)?.GetName2(), "GetBaseView", facts, diagnostics));
            facts.Alignment = Reference(() => SwEnumNames.Except(view.GetAlignment(), swViewAlignment_e.swViewAlignNone), "GetAlignment", facts, diagnostics);
            facts.AngleRadians = Value(() => view.Angle, "Angle", facts, diagnostics);
            // The diagnostics record this projection read under ModelToViewTransform, not the name
            // of the helper, so that name is what appears in the fault messages.
            var projection = Reference(() => ProjectedViewRelation.Of(view), "ModelToViewTransform", facts, diagnostics);
            facts.ProjectedFrom = projection?.SeenFrom;
            facts.ProjectionArrow = projection?.ArrowShown;
            return facts;
        }

        /// <summary>
        /// A read that throws is one absent fact, not an error: it is recorded for the caller and
        /// the view is still answered about.
        /// </summary>
        private static T? Reference<T>(Func<T?> read, string member, ViewComFacts facts, ICollection<string> diagnostics) where T : class
        {
            // Reference and Value differ only in their constraint: one wraps a class result, the
            // other lifts a struct into a nullable so a failed read becomes null.
            try { return read(); }
            catch (Exception ex) { diagnostics.Add(Fault(facts, member, ex)); return null; }
        }

        private static T? Value<T>(Func<T> read, string member, ViewComFacts facts, ICollection<string> diagnostics) where T : struct
        {
            try { return read(); }
            catch (Exception ex) { diagnostics.Add(Fault(facts, member, ex)); return null; }
        }

        /// <summary>
        /// Reads <c>IsModelLoaded</c>, records it, and notes in the diagnostics when an unloaded
        /// model keeps <c>IsExploded</c> from being read.
        /// </summary>
        private static bool ItsModelIsLoaded(IView view, ViewComFacts facts, ICollection<string> diagnostics)
        {
            bool? reported = Value(() => view.IsModelLoaded(), "IsModelLoaded", facts, diagnostics);
            // Only an explicit false marks the model unloaded; a failed read leaves the flag false
            // and the exploded state null, with the fault recorded instead.
            facts.ModelUnloaded = reported == false;
            if (reported == false)
                diagnostics.Add($"view '{facts.Name}' IsExploded: its model is not loaded, so whether it is exploded was not read");
            // An unknown loaded state counts as not loaded, so IsExploded is only read when the
            // view confirms its model is loaded.
            return reported ?? false;
        }

        /// <summary>
        /// Whether the view draws an assembly, judged by its referenced model's file name.
        /// </summary>
        private static bool DrawsAnAssembly(ViewComFacts facts)
        {
            string? path = facts.ReferencedModelPath;
            return path is not null && ModelFileNames.IsAssembly(Path.GetFileName(path));
        }

        private static string Fault(ViewComFacts facts, string member, Exception ex)
            => $"view '{facts.Name}' {member}: {ex.GetType().Name}";

        private static bool? TriState(int? useSheetScale) => useSheetScale switch
        {
            0 => false,
            1 => true,
            _ => null,
        };

        /// <summary>
        /// Only the first four values are copied, so a longer array still yields xmin, ymin, xmax,
        /// ymax; a shorter one or a non-array gives null.
        /// </summary>
        private static double[]? Rect(object? raw) =>
            raw is double[] { Length: >= 4 } xs ? new[] { xs[0], xs[1], xs[2], xs[3] } : null;

        private static double[]? Point(object? raw) =>
            raw is double[] { Length: >= 2 } xs ? new[] { xs[0], xs[1] } : null;

        /// <summary>
        /// Blank strings become null so an empty reply reads the same as none, and surrounding
        /// spaces are trimmed off kept values.
        /// </summary>
        private static string? NullIfEmpty(string? value) =>
            string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
