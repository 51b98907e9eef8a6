using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Execution
{
    /// <summary>
    /// The figures a sheet has printed read against the solid they describe.
    /// </summary>
    internal static class PrintedSizes
    {
        /// <summary>
        /// <paramref name="printed"/> read as envelope sizes. A printed diameter
        /// is read against <paramref name="roundFaces"/>, and as one extent when
        /// they state nothing for it; a radial figure is read against
        /// <paramref name="roundFaces"/>; an angle is not read; any other figure
        /// is one extent.
        /// </summary>
        public static StatedSizes Read(
            IEnumerable<PrintedSize> printed,
            RoundFaceAxes roundFaces,
            bool rotationalEnvelope,
            double? sheetThicknessMm) =>
            new(
                printed.Select(size => Stated(size, roundFaces)).OfType<StatedSize>(),
                Array.Empty<StatedSize>,
                rotationalEnvelope,
                sheetThicknessMm
            );

        /// <summary>
        /// Returns null for figures that state nothing, and Read drops those with OfType.
        /// </summary>
        private static StatedSize? Stated(PrintedSize printed, RoundFaceAxes roundFaces)
        {
            // The sign of the printed value is dropped, so -12 and 12 state the same size.
            double magnitude = Math.Abs(printed.ValueMm);
            // The diameter test comes before the type switch, so a "radial" dimension whose text
            // carries the diameter modifier is read as a diameter and not as a radius.
            return printed.PrintsADiameter ? (roundFaces.StatedByADiameter(magnitude) ?? StatedSize.OfOneExtent(magnitude))
                : printed.Type switch
                {
                    "radial" => roundFaces.StatedByARadius(magnitude),
                    "angular" => null,
                    _ => StatedSize.OfOneExtent(magnitude),
                };
        }
    }
}
