using System.Globalization;
using System.Text.Json;
using Vellafen.FeatureEngine.DesignReasoning;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// First-order machining and material cost from readable geometry.
///
/// WHY THIS IS A CALCULATOR AND NOT A QUOTE ENGINE.
/// The one driver the model cannot answer at all is the process - the same
/// part is one setup on a 5-axis and three on a 3-axis, and that is the
/// dominant machining cost - so here the process is an INPUT, not read. A
/// number this presents without its drivers is worse than no number.
///
/// And the stock the formula prices is the bounding box, axis-aligned, in model
/// space. A part modelled off-axis reports an oversized box, which both adds
/// material cost and inflates the "removed" volume. When the part's base
/// orientation is not the global box - check the feature tree - treat the stock
/// figure as overstated. This is an estimate, not a quote.
///
/// Rates are the table DEFAULTS. Pass pricePerKgUsd or ratePerHourUsd to
/// price against your own shop.
/// </summary>
internal static class ProbeEstimateCost
{
    internal const string Milled3Axis = "milled3Axis";
    internal const string Milled5Axis = "milled5Axis";
    internal const string Turned = "turned";

    internal static readonly IReadOnlyList<string> Processes =
        new[] { Milled3Axis, Milled5Axis, Turned };

    private const double Mm3PerCm3 = 1000.0;
    private const double Mm3PerM3 = 1e9;
    private const double MinutesPerHour = 60.0;

    /// <summary>Cost is money, so it is rounded to cents. Minutes are rounded to two places as well.</summary>
    private const int MoneyDecimals = 2;
    private const int MinuteDecimals = 2;

    internal static string Estimate(
        string? massPropertiesJson,
        string? boundingBoxJson,
        IReadOnlyDictionary<string, object?>? input)
    {
        // The process is matched case-insensitively but reported as the canonical constant, so
        // "Turned" comes back as "turned".
        var process = Text(input, "process");
        // A missing or blank process refuses the whole estimate rather than defaulting, because
        // the process drives setup count and machining cost.
        var matched = string.IsNullOrWhiteSpace(process)
            ? null
            : Processes.FirstOrDefault(p => p.Equals(process, StringComparison.OrdinalIgnoreCase));
        if (matched is null)
        {
            return JsonSerializer.Serialize(new
            {
                error = "process is required and decides the whole estimate: the same part is one setup on a 5-axis and three on a 3-axis. Nothing in a CAD model says which process makes it.",
                known = Processes,
            });
        }

        if (!TryParseJson(massPropertiesJson, out var mass))
            return JsonSerializer.Serialize(new { error = "get_mass_properties did not return readable JSON." });
        if (!TryParseJson(boundingBoxJson, out var box))
            return JsonSerializer.Serialize(new { error = "get_bounding_box did not return readable JSON." });

        // A mass read that reports its own error stops here; a bounding-box error only marks stock
        // as unread further down.
        var massError = Str(mass, "error");
        if (massError is { Length: > 0 })
            return JsonSerializer.Serialize(new { error = "mass properties are unreadable, so nothing can be priced: " + massError });

        // Lot size is truncated to an integer and floored at 1, so 0, negatives and 2.9 become 1,
        // 1 and 2; this also keeps the setup division from dividing by zero.
        var lotSize = Math.Max(1, (int)(Number(input, "lotSize") ?? 1));

        var unread = new List<string>();
        var density = Num(mass, "densityKgPerM3");
        // Millimetre volume wins; otherwise cubic metres are scaled, e.g. 0.000002 m³ becomes 2000
        // mm³.
        var volumeMm3 = Num(mass, "volumeMm3") ?? (Num(mass, "volumeM3") is { } m3 ? m3 * Mm3PerM3 : null);
        var surfaceMm2 = Num(mass, "surfaceAreaMm2");
        var materialName = Str(mass, "materialName");
        var materialStatus = Str(mass, "materialStatus");

        var stockVolumeMm3 = StockVolumeMm3(box);
        if (stockVolumeMm3 is null) unread.Add("stockVolumeMm3 (get_bounding_box gave no dimensions)");
        if (volumeMm3 is null) unread.Add("partVolumeMm3");
        if (density is null) unread.Add("densityKgPerM3");

        // Density is reported as coming from the model whenever a material name exists, even if
        // the name matches no stock category.
        var category = CategoryOf(materialName, out var densitySource);
        if (category is null) unread.Add("materialCategory (no material is assigned, so no stock price applies)");

        var stockRow = category is null ? null : Row("materialStock", category);
        var rateRow = Row("machineRates", matched);

        // A caller's price or rate overrides the table value, and it still applies when the table
        // has no row for this material or process.
        var pricePerKg = Number(input, "pricePerKgUsd") ?? Value(stockRow, "pricePerKgUsd");
        var removalCm3PerMin = Value(stockRow, "removalCm3PerMin");
        var ratePerHour = Number(input, "ratePerHourUsd") ?? Value(rateRow, "ratePerHourUsd");
        var setupMinutes = Value(rateRow, "setupMinutes");
        var removalFactor = Value(rateRow, "removalFactor");

        // Material removed and the weight of what is bought are not the same
        // thing, and conflating them is the classic first-order error.
        var removedMm3 = stockVolumeMm3 is { } s && volumeMm3 is { } p ? Math.Max(0.0, s - p) : (double?)null;
        // Stock mass prices the whole box, not the part: a 100 x 50 x 20 mm box is 100000 mm³,
        // which at 2700 kg/m³ is 0.27 kg.
        var stockMassKg = stockVolumeMm3 is { } sv && density is { } rho ? sv / Mm3PerM3 * rho : (double?)null;
        var partMassKg = volumeMm3 is { } pv && density is { } rho2 ? pv / Mm3PerM3 * rho2 : (double?)null;

        // Material cost uses stock mass, never part mass, because the whole billet is bought.
        double? materialCost = stockMassKg is { } sm && pricePerKg is { } ppk ? sm * ppk : null;

        // The guard keeps a zero or negative effective rate out of the divisor. Example: 60000 mm³
        // removed at 20 cm³/min with factor 1.5 is 60 / 30 = 2 minutes.
        double? roughingMin = removedMm3 is { } rv && removalCm3PerMin is { } cm3 && removalFactor is { } factor && cm3 * factor > 0
            ? rv / Mm3PerCm3 / (cm3 * factor)
            : null;
        // Setup is charged once per lot, so 30 minutes over a lot of 10 is 3 minutes per part.
        double? setupMinPerPart = setupMinutes is { } su ? su / lotSize : null;
        double? minutes = roughingMin is { } r && setupMinPerPart is { } suPer ? r + suPer : null;

        // Example: 5 minutes at 90 USD per hour is 5 / 60 * 90 = 7.50 USD.
        double? machiningCost = minutes is { } mi && ratePerHour is { } rph ? mi / MinutesPerHour * rph : null;
        double? total = materialCost is { } mc && machiningCost is { } mq ? mc + mq : null;

        var result = new Dictionary<string, object?>
        {
            ["process"] = matched,
            ["lotSize"] = lotSize,
            ["currency"] = "USD",
            ["material"] = new Dictionary<string, object?>
            {
                ["name"] = materialName,
                ["status"] = materialStatus,
                ["category"] = category,
                ["densityKgPerM3"] = density,
                ["densitySource"] = densitySource,
                ["pricePerKgUsd"] = pricePerKg,
                ["stockMassKg"] = Round(stockMassKg, 6),
                ["partMassKg"] = Round(partMassKg, 6),
                ["costUsd"] = Round(materialCost, MoneyDecimals),
            },
            ["machining"] = new Dictionary<string, object?>
            {
                ["stockVolumeMm3"] = Round(stockVolumeMm3, 3),
                ["partVolumeMm3"] = Round(volumeMm3, 3),
                ["removedVolumeMm3"] = Round(removedMm3, 3),
                ["surfaceAreaMm2"] = surfaceMm2,
                ["roughingMin"] = Round(roughingMin, MinuteDecimals),
                ["setupMinPerPart"] = Round(setupMinPerPart, MinuteDecimals),
                ["setupMinutesPerLot"] = setupMinutes,
                ["ratePerHourUsd"] = ratePerHour,
                ["costUsd"] = Round(machiningCost, MoneyDecimals),
            },
            ["totalUsd"] = Round(total, MoneyDecimals),
            ["rateSource"] = SourceOf("materialStock"),
            ["machineRateSource"] = SourceOf("machineRates"),
            ["assumptions"] = Assumptions(matched, lotSize, densitySource),
        };

        // A missing price or machine rate leaves the total null without being listed here; only
        // geometry, density and category are reported as unread.
        if (unread.Count > 0)
        {
            // Withhold the total rather than print one that silently substituted
            // a number for something unread. An estimate that defaulted to zero
            // here would be a cost with nothing behind it.
            result["totalUsd"] = null;
            result["unread"] = unread;
            result["withheldTotal"] = "A driver of this estimate could not be read, so no total is stated. " +
                                      "An estimate that substituted a default here would be a number with nothing behind it. " +
                                      "Unread: " + string.Join(", ", unread);
        }

        return JsonSerializer.Serialize(result);
    }

    // ── What is NOT in this number ──────────────────────────────────────────

    private static IReadOnlyList<string> Assumptions(string process, int lotSize, string densitySource) =>
        new[]
        {
            "Stock is the AXIS-ALIGNED bounding box in model space. A part modelled off-axis reports oversized stock, " +
            "which inflates both material cost and removed volume. No oriented or minimum box is read.",
            $"Setup is one setup at the {process} table rate, amortised over a lot of {lotSize}. Setup count is the " +
            "dominant machining cost and is NOT readable from a model - the same part is one setup on a 5-axis and three on a 3-axis.",
            densitySource == "model"
                ? "Density is the one SolidWorks reports for the assigned material."
                : "No material is assigned, so no density and no stock price were applied.",
            "Tolerance and surface finish are not read. They usually live on the drawing, not the model, and tolerance is one of the largest real cost multipliers.",
            "Tool accessibility is not analysed. A pocket no tool can reach is not a longer cut, it is a different process, and nothing in this read set can tell the difference.",
            "Rates are the shipped defaults from the engineering tables, not your shop's. Pass pricePerKgUsd or ratePerHourUsd to price against your own.",
        };

    // ── Geometry ─────────────────────────────────────────────────────────────

    private static double? StockVolumeMm3(JsonElement box)
    {
        // A box that reports an error yields no stock volume, so the total is withheld.
        var error = Str(box, "error");
        if (error is { Length: > 0 }) return null;

        if (!box.TryGetProperty("dimensions", out var dims) || dims.ValueKind != JsonValueKind.Object) return null;
        var x = Num(dims, "xMm");
        var y = Num(dims, "yMm");
        var z = Num(dims, "zMm");
        // Stock volume is the product of the three box sides, so a 10 x 20 x 30 mm box gives 6000
        // mm³, and any missing side gives none.
        return x is { } a && y is { } b && z is { } c ? a * b * c : null;
    }

    // ── Tables ───────────────────────────────────────────────────────────────

    private static string? CategoryOf(string? materialName, out string densitySource)
    {
        densitySource = "assumed";
        if (string.IsNullOrWhiteSpace(materialName)) return null;
        densitySource = "model";
        // A name that fails to classify still returns with densitySource "model", so the
        // assumption text about density follows the name, not the category.
        return MaterialLibrary.TryClassify(materialName!, out var category) ? category : null;
    }

    /// <summary>
    /// A missing table or a missing key both yield null, which downstream means unread, not zero.
    /// </summary>
    private static TableRow? Row(string tableName, string key) =>
        EngineeringTables.TryGet(tableName, out var table) && table is not null
            ? table.Rows.FirstOrDefault(r => r.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
            : null;

    private static string? SourceOf(string tableName) =>
        EngineeringTables.TryGet(tableName, out var table) ? table!.Source : null;

    /// <summary>
    /// Only a value already stored as a double is accepted; an integer or string entry reads as
    /// absent.
    /// </summary>
    private static double? Value(TableRow? row, string key) =>
        row is not null && row.Values.TryGetValue(key, out var v) && v is double d ? d : null;

    // ── Readers ──────────────────────────────────────────────────────────────

    private static bool TryParseJson(string? json, out JsonElement element)
    {
        element = default;
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            // Clone detaches the element from the JsonDocument, so the returned element stays
            // readable after the parse.
            element = JsonDocument.Parse(json).RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static double? Num(JsonElement element, string key) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number
            ? v.GetDouble()
            : null;

    private static string? Str(JsonElement element, string key) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static string? Text(IReadOnlyDictionary<string, object?>? input, string key) =>
        input is not null && input.TryGetValue(key, out var v) && v is not null ? v.ToString() : null;

    private static double? Number(IReadOnlyDictionary<string, object?>? input, string key)
    {
        if (input is null || !input.TryGetValue(key, out var v) || v is null) return null;
        // Values that are not already double are parsed from text in invariant culture, so "1.5"
        // reads the same on every locale.
        if (v is double d) return d;
        return double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    private static double? Round(double? value, int decimals) => value is { } v ? Math.Round(v, decimals) : null;
}
