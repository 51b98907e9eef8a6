/*
 * Reads display colours from MaterialPropertyValues and wraps them in ColorInfo. ExtractModelColor
 * reads one document, trying the part interface first and then the document itself. FromValues
 * checks and scales the raw array. ExtractAllAssemblyColors runs ExtractModelColor on each
 * component's document, names each result after its component, and keeps only the first colour per
 * hex value. ColorInfo keeps its components in the chosen scale, and ToHex converts them back to
 * 0..255.
 */
using System.Globalization;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services;

/// <summary>
/// One display colour read from a document's MaterialPropertyValues, in the scale asked for.
/// </summary>
public sealed class ColorInfo
{
    public ColorInfo(double r, double g, double b, ColorFormat format, string source)
    {
        R = r;
        G = g;
        B = b;
        Format = format;
        Source = source;
    }

    public double R { get; }

    public double G { get; }

    public double B { get; }

    public ColorFormat Format { get; }

    /// <summary>Where the colour was read: the document itself or the component it came from.</summary>
    public string Source { get; }

    public Dictionary<string, double> ToRgbDict() => new() { ["r"] = R, ["g"] = G, ["b"] = B };

    /// <summary>"#RRGGBB", whatever the scale.</summary>
    public string ToHex() => "#" + ToByte(R).ToString("X2", CultureInfo.InvariantCulture)
        + ToByte(G).ToString("X2", CultureInfo.InvariantCulture)
        + ToByte(B).ToString("X2", CultureInfo.InvariantCulture);

    private int ToByte(double component)
    {
        // A Normalized component is scaled up to 0..255 and a Byte component is used as is. For
        // example, Normalized 0.5 becomes 127.5, which Math.Round rounds to even, giving 128, or
        // "80".
        double scaled = Format == ColorFormat.Normalized ? component * 255.0 : component;
        // Clamping keeps out-of-range components at 00 or FF, so the result always has two hex
        // digits per channel.
        return (int)Math.Round(Math.Max(0.0, Math.Min(255.0, scaled)));
    }
}

/// <summary>
/// Reads display colours: MaterialPropertyValues holds R, G, B in 0..1 at indices 0..2.
/// </summary>
public sealed class ColorExtractor
{
    private readonly ILogger? _logger;

    public ColorExtractor(ILogger? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// The document's own colour: the part's MaterialPropertyValues first, then the document's.
    /// Null when neither gives three components.
    /// </summary>
    public ColorInfo? ExtractModelColor(IModelDoc2 modelDoc, ColorFormat format = ColorFormat.Normalized)
    {
        if (modelDoc == null)
        {
            return null;
        }
        object? raw = null;
        try
        {
            // The part's own values are tried first. If this read throws or gives null, raw stays
            // null and the document-level read below runs.
            if (modelDoc is IPartDoc partDoc)
            {
                raw = partDoc.MaterialPropertyValues;
            }
        }
        catch (Exception ex)
        {
            StaticLogger.LogDebug("[ColorExtractor] Part MaterialPropertyValues failed: {Error}", ex.Message);
        }
        if (raw == null)
        {
            try
            {
                raw = modelDoc.MaterialPropertyValues;
            }
            catch (Exception ex)
            {
                StaticLogger.LogDebug("[ColorExtractor] MaterialPropertyValues failed: {Error}", ex.Message);
                // Null is returned only when the document-level fallback also throws. A null or
                // malformed result goes on to FromValues, which returns null for it.
                return null;
            }
        }
        return FromValues(raw, format, "MaterialPropertyValues");
    }

    /// <summary>
    /// The distinct colours of an assembly's components (by hex), in component order; each
    /// names the component it came from. Empty for anything but an assembly.
    /// </summary>
    public List<ColorInfo> ExtractAllAssemblyColors(IModelDoc2 modelDoc, ColorFormat format = ColorFormat.Normalized)
    {
        List<ColorInfo> colors = new List<ColorInfo>();
        // A part, a drawing or a null document gets an empty list, not null.
        if (modelDoc is not IAssemblyDoc assemblyDoc)
        {
            return colors;
        }
        object[]? components;
        try
        {
            components = assemblyDoc.GetComponents(false) as object[];
        }
        catch (Exception ex)
        {
            _logger?.LogDebug("[ColorExtractor] GetComponents failed: {Error}", ex.Message);
            return colors;
        }
        // Hex strings are used as dedupe keys. ToHex always writes upper case, so the
        // case-insensitive comparer changes nothing here.
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (object item in components ?? Array.Empty<object>())
        {
            if (item is not IComponent2 component)
            {
                continue;
            }
            // Any exception inside this block skips only this component, and the loop goes on to
            // the next one.
            try
            {
                if (component.GetModelDoc2() is not IModelDoc2 componentDoc)
                {
                    continue;
                }
                ColorInfo? color = ExtractModelColor(componentDoc, format);
                if (color == null)
                {
                    continue;
                }
                // The result is rebuilt so that Source names the component. When Name2 is null, it
                // keeps "MaterialPropertyValues".
                ColorInfo named = new ColorInfo(color.R, color.G, color.B, format, component.Name2 ?? color.Source);
                // HashSet.Add returns false for a hex already seen, so the first component with a
                // given colour is the one listed.
                if (seen.Add(named.ToHex()))
                {
                    colors.Add(named);
                }
            }
            catch (Exception ex)
            {
                StaticLogger.LogDebug("[ColorExtractor] Component colour read failed: {Error}", ex.Message);
            }
        }
        return colors;
    }

    private static ColorInfo? FromValues(object? raw, ColorFormat format, string source)
    {
        // Anything but a double array with at least three entries gives null. Entries after index
        // 2 are ignored.
        if (raw is not double[] values || values.Length < 3)
        {
            return null;
        }
        // For example, in Byte format a raw value of 0.2 becomes 51. In Normalized format the
        // values are kept as read.
        double scale = format == ColorFormat.Byte ? 255.0 : 1.0;
        return new ColorInfo(values[0] * scale, values[1] * scale, values[2] * scale, format, source);
    }
}
