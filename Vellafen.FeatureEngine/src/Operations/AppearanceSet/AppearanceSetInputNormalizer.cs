/*
 * Turns a loosely shaped JSON argument object into an AppearanceSetSpec whose colour and
 * transparency values are scaled to 0–1, or into a validation failure. Parse walks the top-level
 * properties once and matches each name, ignoring case, against alias sets. Once a value holds a
 * result, later keys meant only for it are skipped. The helper methods scale raw 0–255 channels
 * and 0–100 percentages and clamp them. After the walk, an r/g/b set that is all zero and came
 * from plain numbers is dropped as unset, and the result must still hold at least one channel.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.AppearanceSet;

public static class AppearanceSetInputNormalizer
{
    /// <summary>
    /// Channel keys whose values are on the 0–255 scale and go through NormalizeRgbChannel.
    /// </summary>
    private static readonly HashSet<string> RedAliases = new(StringComparer.OrdinalIgnoreCase) { "r", "red", "colorr", "colour_r", "color_r", "colourr", "r_value", "red_value", "r_255", "red_255" };
    private static readonly HashSet<string> GreenAliases = new(StringComparer.OrdinalIgnoreCase) { "g", "green", "colorg", "colour_g", "color_g", "colourg", "g_value", "green_value", "g_255", "green_255" };
    private static readonly HashSet<string> BlueAliases = new(StringComparer.OrdinalIgnoreCase) { "b", "blue", "colorb", "colour_b", "color_b", "colourb", "b_value", "blue_value", "b_255", "blue_255" };
    /// <summary>
    /// Keys whose values are already on the 0–1 scale, so they are only clamped.
    /// </summary>
    private static readonly HashSet<string> RedNormAliases = new(StringComparer.OrdinalIgnoreCase) { "rnorm", "r_norm", "rednorm", "red_norm" };
    private static readonly HashSet<string> GreenNormAliases = new(StringComparer.OrdinalIgnoreCase) { "gnorm", "g_norm", "greennorm", "green_norm" };
    private static readonly HashSet<string> BlueNormAliases = new(StringComparer.OrdinalIgnoreCase) { "bnorm", "b_norm", "bluenorm", "blue_norm" };
    private static readonly HashSet<string> TransparencyNormAliases = new(StringComparer.OrdinalIgnoreCase) { "transparencynorm", "transparency_norm" };
    /// <summary>
    /// Keys for one combined colour value, which can be an array, a delimited string or a colour
    /// name; TryParseRgbField reads them.
    /// </summary>
    private static readonly HashSet<string> RgbAliases = new(StringComparer.OrdinalIgnoreCase) { "rgb", "colour", "color", "colorvalue", "colourvalue", "color_value", "rgbvalue", "rgb_value", "rgb_255" };
    private static readonly HashSet<string> ColorNameAliases = new(StringComparer.OrdinalIgnoreCase) { "colorname", "colour_name", "color_name", "colourname", "colorstring", "colourstring" };
    /// <summary>
    /// Percent keys, where 0 is opaque and 100 is fully transparent.
    /// </summary>
    private static readonly HashSet<string> TransparencyPctAliases = new(StringComparer.OrdinalIgnoreCase) { "transparency", "transparencypct", "transparency_pct", "transparency_percent", "transparencyvalue" };
    /// <summary>
    /// Opacity is the inverse of transparency, so Parse flips it after scaling.
    /// </summary>
    private static readonly HashSet<string> OpacityAliases = new(StringComparer.OrdinalIgnoreCase) { "opacity", "opacitypct", "opacity_pct", "opacity_percent", "opacityvalue" };
    private static readonly HashSet<string> BodyNameAliases = new(StringComparer.OrdinalIgnoreCase) { "bodyname", "body_name", "bodynames", "body_names", "bodies", "body", "solidbodies", "solid_bodies" };

    /// <summary>
    /// Named colours as 0–1 triples, used by the colour-name keys and by string values of the
    /// combined rgb keys, looked up ignoring case; for example "Orange" gives (1.0, 0.647, 0.0).
    /// </summary>
    private static readonly Dictionary<string, (double R, double G, double B)> NamedColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["red"] = (1.0, 0.0, 0.0),
        ["green"] = (0.0, 0.502, 0.0),
        ["lime"] = (0.0, 1.0, 0.0),
        ["blue"] = (0.0, 0.0, 1.0),
        ["yellow"] = (1.0, 1.0, 0.0),
        ["cyan"] = (0.0, 1.0, 1.0),
        ["magenta"] = (1.0, 0.0, 1.0),
        ["orange"] = (1.0, 0.647, 0.0),
        ["purple"] = (0.502, 0.0, 0.502),
        ["white"] = (1.0, 1.0, 1.0),
        ["black"] = (0.0, 0.0, 0.0),
        ["gray"] = (0.502, 0.502, 0.502),
        ["grey"] = (0.502, 0.502, 0.502),
        ["silver"] = (0.753, 0.753, 0.753),
    };

    /// <summary>
    /// Returns either a spec or an error, never both; the tuple's other slot is null.
    /// </summary>
    public static (AppearanceSetSpec? Spec, OperationResult? Error) Parse(string inputJson)
    {
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.ValidationFailed("set_appearance received empty input. Provide at least one of: r, g, b (0–255) or transparency (0–100)."));
        }

        // A parse failure comes back already shaped as an OperationResult and is passed through
        // unchanged.
        if (!ToolInputDocument.TryParse(inputJson, "set_appearance", out var doc, out var fail))
        {
            return (null, fail);
        }

        using (doc)
        {
            var root = doc.RootElement;
            double? r = null;
            double? g = null;
            double? b = null;
            double? transparencyNorm = null;
            string? componentPath = null;
            List<string>? bodyNames = null;
            // Set when the colour came from a combined rgb value or a colour name, so that an
            // explicit black from those keys survives the all-zero check below.
            var rgbWasExplicit = false;

            foreach (var prop in root.EnumerateObject())
            {
                var name = prop.Name;
                // A matching key is consumed even when its value does not read as a number; r then
                // stays null, so a later alias, including a normalised or combined one, can still
                // supply it.
                if (!r.HasValue && RedAliases.Contains(name))
                {
                    if (TryReadDouble(prop.Value, out var v))
                    {
                        r = NormalizeRgbChannel(v);
                    }

                    continue;
                }

                if (!g.HasValue && GreenAliases.Contains(name))
                {
                    if (TryReadDouble(prop.Value, out var v))
                    {
                        g = NormalizeRgbChannel(v);
                    }

                    continue;
                }

                if (!b.HasValue && BlueAliases.Contains(name))
                {
                    if (TryReadDouble(prop.Value, out var v))
                    {
                        b = NormalizeRgbChannel(v);
                    }

                    continue;
                }

                if (!r.HasValue && RedNormAliases.Contains(name))
                {
                    if (TryReadDouble(prop.Value, out var v))
                    {
                        r = ClampNormalized(v);
                    }

                    continue;
                }

                if (!g.HasValue && GreenNormAliases.Contains(name))
                {
                    if (TryReadDouble(prop.Value, out var v))
                    {
                        g = ClampNormalized(v);
                    }

                    continue;
                }

                if (!b.HasValue && BlueNormAliases.Contains(name))
                {
                    if (TryReadDouble(prop.Value, out var v))
                    {
                        b = ClampNormalized(v);
                    }

                    continue;
                }

                if (!transparencyNorm.HasValue && TransparencyNormAliases.Contains(name))
                {
                    if (TryReadDouble(prop.Value, out var v))
                    {
                        transparencyNorm = ClampNormalized(v);
                    }

                    continue;
                }

                // Taken only while r is unset, but it writes g and b whenever the triple parsed,
                // replacing values that separate keys set earlier.
                if (!r.HasValue && RgbAliases.Contains(name))
                {
                    var (rr, gg, bb) = TryParseRgbField(prop.Value);
                    if (rr.HasValue)
                    {
                        r = rr.Value;
                    }

                    if (gg.HasValue)
                    {
                        g = gg.Value;
                    }

                    if (bb.HasValue)
                    {
                        b = bb.Value;
                    }

                    // TryParseRgbField returns either all three channels or none, so rr alone
                    // shows whether a colour was read.
                    rgbWasExplicit |= rr.HasValue;
                    continue;
                }

                // An unknown or blank name leaves the channels untouched, but the key is still
                // consumed.
                if (!r.HasValue && ColorNameAliases.Contains(name))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out var cname)
                        && !string.IsNullOrWhiteSpace(cname)
                        && NamedColors.TryGetValue(cname, out var named))
                    {
                        r = named.R;
                        g = named.G;
                        b = named.B;
                        rgbWasExplicit = true;
                    }

                    continue;
                }

                if (!transparencyNorm.HasValue && TransparencyPctAliases.Contains(name))
                {
                    if (TryReadDouble(prop.Value, out var v))
                    {
                        transparencyNorm = NormalizeTransparency(v);
                    }

                    continue;
                }

                // Example: opacity 80 scales to 0.8, giving a transparency of about 0.2.
                if (!transparencyNorm.HasValue && OpacityAliases.Contains(name))
                {
                    if (TryReadDouble(prop.Value, out var v))
                    {
                        var pct = Math.Clamp(v / 100.0, 0.0, 1.0);
                        transparencyNorm = 1.0 - pct;
                    }

                    continue;
                }

                // If ReadBodyNames yields nothing, bodyNames stays null, so a later body key can
                // still be tried.
                if (bodyNames == null && BodyNameAliases.Contains(name))
                {
                    bodyNames = ReadBodyNames(prop.Value);
                    continue;
                }

                if (componentPath == null && ComponentPathReader.IsKey(name))
                {
                    componentPath = ComponentPathReader.Read(prop.Value);
                }
            }

            // Plain-number input such as r=0, g=0 with no b counts as unset here; with no
            // transparency it then fails the check below, while r=0, g=0, b=255 is kept.
            if (!rgbWasExplicit && IsUnlitChannelSet(r, g, b))
            {
                r = null;
                g = null;
                b = null;
            }

            if (!r.HasValue && !g.HasValue && !b.HasValue && !transparencyNorm.HasValue)
            {
                return (null, OperationResult.ValidationFailed("set_appearance requires at least one channel: r, g, b (0–255) or transparency (0–100). Example: set_appearance(r=255, g=0, b=0) for red, or set_appearance(transparency=50) for 50 % transparent. For black send colorName=\"black\" or rgb=[0,0,0] — an all-zero r/g/b triple reads as unset."));
            }

            // Every path above clamps or uses a named colour, so this checks the 0–1 range once
            // more after conversion.
            if ((r is < 0 or > 1)
                || (g is < 0 or > 1)
                || (b is < 0 or > 1)
                || (transparencyNorm is < 0 or > 1))
            {
                return (null, OperationResult.ValidationFailed("set_appearance: normalised channel values must be in 0–1 after conversion. Send r/g/b in 0–255 and transparency in 0–100."));
            }

            var spec = new AppearanceSetSpec
            {
                RNorm = r,
                GNorm = g,
                BNorm = b,
                TransparencyNorm = transparencyNorm,
                BodyNames = bodyNames is { Count: > 0 } ? bodyNames : null,
                ComponentPath = componentPath,
            };
            return (spec, null);
        }
    }

    /// <summary>
    /// Accepts a single value or an array of values. Each name is trimmed, blank names and items
    /// that TryReadIdentifier rejects are dropped, and duplicates are skipped ignoring case,
    /// keeping the first spelling. For example, ["Body1", " body1 ", "Base"] gives ["Body1",
    /// "Base"]. Returns null when no name was read.
    /// </summary>
    private static List<string>? ReadBodyNames(JsonElement el)
    {
        var names = new List<string>();
        void Take(JsonElement item)
        {
            if (JsonScalarReader.TryReadIdentifier(item, out var n) && !string.IsNullOrWhiteSpace(n) && !names.Any(seen => string.Equals(seen, n!.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                names.Add(n!.Trim());
            }
        }

        if (el.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray())
            {
                Take(item);
            }
        }
        else
        {
            Take(el);
        }

        return names.Count > 0 ? names : null;
    }

    /// <summary>
    /// Examples: 128 gives about 0.502, 300 clamps to 1.0 and -5 clamps to 0.0.
    /// </summary>
    public static double NormalizeRgbChannel(double raw) => Math.Clamp(raw / 255.0, 0.0, 1.0);

    /// <summary>
    /// Example: 50 gives 0.5, and 250 clamps to 1.0.
    /// </summary>
    public static double NormalizeTransparency(double raw) => Math.Clamp(raw / 100.0, 0.0, 1.0);

    private static double ClampNormalized(double raw) => Math.Clamp(raw, 0.0, 1.0);

    /// <summary>
    /// For an array, items that read as numbers are kept and the first three are used as 0–255
    /// channels; extra items are ignored, and fewer than three gives no colour. For a string, a
    /// named colour is tried first. Otherwise the string is split on commas, spaces or semicolons
    /// and the first three parts are parsed with the invariant culture, so "255, 128;0" gives (1.0,
    /// about 0.502, 0.0). Any other kind of value, or a failed parse, returns all nulls.
    /// </summary>
    private static (double? R, double? G, double? B) TryParseRgbField(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Array)
        {
            var vals = new List<double>();
            foreach (var item in el.EnumerateArray())
            {
                if (TryReadDouble(item, out var d))
                {
                    vals.Add(d);
                }
            }

            if (vals.Count >= 3)
            {
                return (NormalizeRgbChannel(vals[0]), NormalizeRgbChannel(vals[1]), NormalizeRgbChannel(vals[2]));
            }
        }
        else if (el.ValueKind == JsonValueKind.String)
        {
            var trimmed = el.GetString()?.Trim();
            if (!string.IsNullOrWhiteSpace(trimmed) && NamedColors.TryGetValue(trimmed, out var named))
            {
                return (named.R, named.G, named.B);
            }

            var parts = trimmed?.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts is { Length: >= 3 }
                && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pr)
                && double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pg)
                && double.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var pb))
            {
                return (NormalizeRgbChannel(pr), NormalizeRgbChannel(pg), NormalizeRgbChannel(pb));
            }
        }

        return (null, null, null);
    }

    /// <summary>
    /// True only when at least one channel is set and every set channel is exactly zero. This
    /// includes zeros that came through the normalised keys.
    /// </summary>
    private static bool IsUnlitChannelSet(double? r, double? g, double? b)
    {
        return (r.HasValue || g.HasValue || b.HasValue)
               && (!r.HasValue || r.Value == 0)
               && (!g.HasValue || g.Value == 0)
               && (!b.HasValue || b.Value == 0);
    }

    /// <summary>
    /// Number reading is delegated to JsonScalarReader, so which JSON forms count as numbers is
    /// decided there.
    /// </summary>
    private static bool TryReadDouble(JsonElement el, out double value) =>
        JsonScalarReader.TryReadDouble(el, out value);
}
