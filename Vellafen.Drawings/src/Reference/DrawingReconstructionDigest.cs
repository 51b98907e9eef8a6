/*
 * Turns a read DrawingStructure into one plain-text digest. Render writes the header and file
 * line, then has each helper append its section to the shared StringBuilder in a fixed order:
 * sheet, views, notes, title block, tolerancing and limits. Sections after the sheet start with a
 * blank line. The view pass records which view names it wrote, so dimensions whose owner matched
 * none of them are still listed after the views. The constants cap the dimensions, notes and
 * diagnostics lists, and every capped list says how many entries it left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Reference
{
    /// <summary>Renders a read drawing's STRUCTURE as plain text for a model
    /// working from the drawing's images.</summary>
    /// <remarks>
    /// POLICY — RE-DECIDE WHEN THE STRUCTURE CONTRACT GROWS. This says everything
    /// the read captured and is candid about everything the read CANNOT, because
    /// a consumer mistakes silence for consent: a digest that says nothing about
    /// view relationships invites a model to invent them from the images, and a
    /// digest that says nothing about geometry's absence invites a model to take
    /// the images literally where an orthographic projection lies.
    /// </remarks>
    public static class DrawingReconstructionDigest
    {
        /// <summary>The first line of every digest.</summary>
        public const string Header = "[SOURCE_DRAWING]";

        // Caps bound the register's cost without hiding its presence.
        public const int MaxDimensionsPerView = 40;
        public const int MaxNotes = 30;
        public const int MaxDiagnostics = 12;

        /// <summary>The digest text.</summary>
        public static string Render(DrawingStructure structure)
        {
            if (structure == null) throw new ArgumentNullException(nameof(structure));

            var sb = new StringBuilder();
            sb.AppendLine(Header);
            sb.AppendLine($"file: {structure.File}");
            AppendSheet(sb, structure);
            AppendViews(sb, structure);
            AppendNotes(sb, structure);
            AppendTitleBlock(sb, structure);
            AppendTolerancing(sb, structure);
            AppendLimits(sb, structure);
            // TrimEnd drops the newline left by the last AppendLine, so the digest ends on text
            // rather than a blank line.
            return sb.ToString().TrimEnd();
        }

        static void AppendSheet(StringBuilder sb, DrawingStructure structure)
        {
            // Only the first sheet's scale is reported. With no sheets, sheet is null and the
            // scale line is left out.
            var sheet = structure.Sheets.FirstOrDefault();
            var units = structure.Units?.LinearUnit;
            sb.AppendLine(!string.IsNullOrWhiteSpace(units)
                ? $"units: {units}"
                : "units: not stated on the sheet");

            var scale = Supplied.Text(sheet?.Scale);
            if (scale is not null)
            {
                sb.AppendLine($"sheet scale: {scale}");
            }

            var projection = Supplied.Text(structure.ProjectionGuess);
            if (projection is not null)
            {
                sb.AppendLine($"projection: {projection}");
            }

            // Math.Max keeps the count at one or more, so an empty Sheets list still prints
            // "sheets: 1".
            sb.AppendLine($"sheets: {Math.Max(structure.Sheets.Count, 1)}");
        }

        static void AppendViews(StringBuilder sb, DrawingStructure structure)
        {
            sb.AppendLine();
            sb.AppendLine("views (each is one projection of the same solid — reconcile them against each other):");

            if (structure.Views.Count == 0)
            {
                sb.AppendLine("- none the API could read; work from the images alone");
                return;
            }

            // Groups the placements by owner view, ignoring case, so "Drawing View1" and "drawing
            // view1" share one list. Placements with a null owner fall under the "" key.
            var byView = structure.DimensionPlacements
                .GroupBy(d => d.OwnerView ?? "", StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            // Holds every view name printed below, so AppendUnclaimedDimensions can tell which
            // groups matched no view.
            var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var view in structure.Views)
            {
                // A view with a null name is printed and claimed as "", so it picks up the
                // dimensions whose OwnerView was null.
                var name = view.Name ?? "";
                claimed.Add(name);
                sb.Append($"- {name} — {view.Type}");
                var orientation = Supplied.Text(view.OrientationName);
                // TrimStart removes leading asterisks from the orientation name, so "*Front" reads
                // as "Front".
                if (orientation is not null) sb.Append($", looking at {orientation.TrimStart('*')}");
                // The scale is printed only when it is present and greater than zero. Num formats
                // it, so 0.5 prints as "0.5".
                if (view.Scale is { } scale && scale > 0) sb.Append($", scale {Num(scale)}");
                var label = Supplied.Text(view.Label);
                if (label is not null) sb.Append($", label {label}");
                var baseView = Supplied.Text(view.BaseViewName);
                // Alignment is printed only as a qualifier of a base view; without a base view it
                // is dropped.
                if (baseView is not null)
                {
                    sb.Append($", projected from {baseView}");
                    var alignment = Supplied.Text(view.Alignment);
                    if (alignment is not null) sb.Append($" ({alignment})");
                }
                sb.AppendLine();

                // The lookup uses the name already defaulted to "", so a missing group and an
                // empty one both print the "none read" line.
                if (!byView.TryGetValue(name, out var dims) || dims.Count == 0)
                {
                    sb.AppendLine("    dimensions: none read from this view");
                    continue;
                }

                sb.AppendLine("    dimensions:");
                // Take applies the per-view cap. With 45 dimensions, 40 are listed, followed by
                // "... 5 more not listed".
                foreach (var dim in dims.Take(MaxDimensionsPerView))
                {
                    sb.AppendLine($"      {DescribeDimension(dim)}");
                }
                if (dims.Count > MaxDimensionsPerView)
                {
                    sb.AppendLine($"      ... {dims.Count - MaxDimensionsPerView} more not listed");
                }
            }

            AppendUnclaimedDimensions(sb, byView, claimed);
        }

        static void AppendUnclaimedDimensions(
            StringBuilder sb,
            IReadOnlyDictionary<string, List<DimensionPlacement>> byView,
            HashSet<string> claimed)
        {
            // Flattens every unclaimed group into one list in dictionary order. The cap therefore
            // applies to all the orphans together, not to each owner name.
            var orphans = byView
                .Where(pair => !claimed.Contains(pair.Key))
                .SelectMany(pair => pair.Value)
                .ToList();
            // The orphan heading is written only when at least one unclaimed dimension exists.
            if (orphans.Count == 0) return;

            sb.AppendLine("- dimensions that name no view on this sheet — they still measure the same solid, so place them by what they say:");
            foreach (var dim in orphans.Take(MaxDimensionsPerView))
                sb.AppendLine($"    {DescribeDimension(dim)}");
            if (orphans.Count > MaxDimensionsPerView)
                sb.AppendLine($"    ... {orphans.Count - MaxDimensionsPerView} more not listed");
        }

        static string DescribeDimension(DimensionPlacement dim)
        {
            var head = new List<string>();
            // The dimension's own text takes precedence. The numeric Value is used only when no
            // text came back.
            var text = Supplied.Text(dim.Text);
            if (text is not null)
            {
                // Newlines become spaces, so a multi-line dimension text stays on its single
                // indented line.
                head.Add(text!.Replace("\n", " ").Trim());
            }
            else if (dim.Value is { } value)
            {
                head.Add(Num(value));
            }

            var type = Supplied.Text(dim.Type);
            if (type is not null) head.Add($"({type})");
            if (dim.IsHoleCallout == true) head.Add("[hole callout]");
            if (dim.IsReference == true) head.Add("[reference]");

            // "(unreadable)" appears when there is no text, no value, no type and neither flag, so
            // the line is never empty.
            return head.Count == 0 ? "(unreadable)" : string.Join(" ", head);
        }

        static void AppendNotes(StringBuilder sb, DrawingStructure structure)
        {
            // Blank notes are dropped before counting, so the "more not listed" figure counts only
            // real notes.
            var notes = structure.Notes.Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            if (notes.Count == 0) return;

            sb.AppendLine();
            sb.AppendLine("sheet notes:");
            foreach (var note in notes.Take(MaxNotes))
            {
                sb.AppendLine($"- {note.Replace("\n", " ").Trim()}");
            }

            if (notes.Count > MaxNotes)
            {
                sb.AppendLine($"- ... {notes.Count - MaxNotes} more not listed");
            }
        }

        static void AppendTitleBlock(StringBuilder sb, DrawingStructure structure)
        {
            // Fields with blank values are skipped. This list has no cap.
            var fields = structure.TitleBlock.Where(f => !string.IsNullOrWhiteSpace(f.Value)).ToList();
            if (fields.Count == 0) return;

            sb.AppendLine();
            sb.AppendLine("title block:");
            foreach (var field in fields)
            {
                sb.AppendLine($"- {field.Key}: {field.Value.Trim()}");
            }
        }

        // The annotation families whose read decides whether the tolerancing
        // list is complete.
        static readonly string[] ToleranceFamilies = { "Gtol", "DatumTag", "DatumTarget", "SFSymbol" };

        static void AppendTolerancing(StringBuilder sb, DrawingStructure structure)
        {
            // The section is skipped only when all three lists are empty and the tolerance
            // families read completely. A short read still prints the heading and the warning even
            // with nothing to list.
            if (structure.GeometricTolerances.Count == 0
                && structure.DatumTags.Count == 0
                && structure.SurfaceFinishes.Count == 0
                && structure.ReadWasComplete(ToleranceFamilies)) return;

            sb.AppendLine();
            sb.AppendLine("tolerancing:");
            // The completeness check repeats here because the section is also entered when lists
            // are non-empty after a short read.
            if (!structure.ReadWasComplete(ToleranceFamilies))
            {
                sb.AppendLine("- the tolerancing read came back short, so this list is a floor, not the whole scheme: read the frames, datums and finishes off the images before you copy this drawing's tolerancing.");
            }
            foreach (var tol in structure.GeometricTolerances)
            {
                sb.AppendLine($"- feature control frame in {tol.OwnerView}: {tol.Text}");
            }
            foreach (var datum in structure.DatumTags)
            {
                sb.AppendLine($"- datum {datum.Label} in {datum.OwnerView}");
            }
            foreach (var finish in structure.SurfaceFinishes)
            {
                sb.AppendLine($"- surface finish in {finish.OwnerView}: {DescribeFinish(finish)}");
            }
        }

        static void AppendLimits(StringBuilder sb, DrawingStructure structure)
        {
            sb.AppendLine();
            sb.AppendLine("what this read cannot tell you:");
            // This line is written for every drawing, so the limits section is never empty.
            sb.AppendLine("- the drawing's own geometry is not exported; shapes and hole patterns must be read from the sheet images. Which view projects from which IS stated above where SolidWorks holds it, so trust 'projected from' over anything the images suggest.");
            // This line is triggered by an empty DimensionPlacements list, whatever the views
            // reported.
            if (structure.DimensionPlacements.Count == 0)
            {
                sb.AppendLine("- no dimension carried a readable value, so every size must come from the images and the notes. Say so before you build, and state which sizes you inferred.");
            }
            // Diagnostics are capped at twelve. With 15, twelve are listed and the closing line
            // reports "3 further read failure(s)".
            foreach (var diagnostic in structure.Diagnostics.Take(MaxDiagnostics))
            {
                sb.AppendLine($"- {diagnostic}");
            }
            if (structure.Diagnostics.Count > MaxDiagnostics)
            {
                sb.AppendLine($"- and {structure.Diagnostics.Count - MaxDiagnostics} further read failure(s) not listed " +
                              "here — this read is partial throughout.");
            }
        }

        static string DescribeFinish(SurfaceFinishInfo finish)
        {
            var parts = new List<string>();
            var symbol = Supplied.Text(finish.Symbol);
            if (symbol is not null) parts.Add(symbol);
            // The symbol comes first, then key=value pairs from Texts, skipping blank values. For
            // example, "√ Ra=1.6".
            parts.AddRange(finish.Texts
                .Where(t => !string.IsNullOrWhiteSpace(t.Value))
                .Select(t => $"{t.Key}={t.Value.Trim()}"));
            return parts.Count == 0 ? "(no value read)" : string.Join(" ", parts);
        }

        /// <summary>
        /// Uses invariant culture and at most three decimals, with trailing zeros removed: 10.0
        /// gives "10", 2.50 gives "2.5", and 0.12345 gives "0.123".
        /// </summary>
        static string Num(double value) => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
    }
}
