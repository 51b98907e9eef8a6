/*
 * Reads the typeface, character height in millimetres and bold flag from an annotation's first
 * text format into a TextStyleState. Each property read is guarded on its own, so a failing getter
 * leaves only that field null. Null is returned when the annotation or format is missing or no
 * property could be read.
 */
using System;
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;
namespace Vellafen.Drawings.Execution;
internal static class AnnotationTextStyle
{
    public const int HeightRoundingDigits = 2;
    public const int FirstTextFormatIndex = 0;
    public static TextStyleState? Of(IAnnotation annotation)
    {
        if (annotation == null) { return null; }
        ITextFormat? tf;
        try { tf = annotation.GetTextFormat(FirstTextFormatIndex) as ITextFormat; }
        catch { return null; }
        if (tf == null) { return null; }
        string? typeFace = null;
        double? heightMm = null;
        bool? bold = null;
        try { typeFace = string.IsNullOrWhiteSpace(tf.TypeFaceName) ? null : tf.TypeFaceName.Trim(); } catch { }
        try
        {
            double h = tf.CharHeight;        // meters
            // Zero or negative heights stay null; the converted value is rounded to two decimals,
            // so 3.4567 becomes 3.46.
            if (h > 0)
            {
                heightMm = Math.Round(UnitConvert.MetersToMm(h), HeightRoundingDigits);
            }
        }
        catch { }
        try { bold = tf.Bold; } catch { }
        if (typeFace == null && heightMm == null && bold == null) { return null; }
        return new TextStyleState { TypeFace = typeFace, CharHeightMm = heightMm, Bold = bold };
    }
}
