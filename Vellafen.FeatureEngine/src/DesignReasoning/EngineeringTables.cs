using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.FeatureEngine.DesignReasoning
{
    /// <summary>One row of a reference table: a key and the values it carries.</summary>
    /// <param name="Key">The value a lookup is made by, as the standard writes it, "#10-24" or "6005".</param>
    public sealed record TableRow(string Key, IReadOnlyDictionary<string, object> Values);

    /// <summary>
    /// A piece of engineering reference knowledge: a named table, its units, where it comes
    /// from, and its rows. Data, never a strategy. Every table is one of two clearly-marked kinds:
    /// <list type="bullet">
    /// <item><description>acquired reference knowledge a model cannot be trusted to carry in memory,
    /// cited to the standard it comes from (threads, fits, gauges, pipe);</description></item>
    /// <item><description><i>indicative</i> market/operating data (material stock prices, shop
    /// rates) - economic, regional, and stale, flagged as such, and always an overridable default.</description></item>
    /// </list>
    /// </summary>
    /// <param name="Name">The stable handle a rule or a program cites this table by.</param>
    /// <param name="Units">The unit of every dimension in the table, stated once rather than per row.</param>
    /// <param name="Source">The standard or handbook the table was read from.</param>
    public sealed record EngineeringTable(string Name, string Units, string Source, IReadOnlyList<TableRow> Rows);

    /// <summary>
    /// The shared, code-owned tables.
    /// </summary>
    public static class EngineeringTables
    {
        /// <summary>The tap drill and the clearance hole that belong with a fastener.</summary>
        public const string MetricThreads = "metricThreads";

        /// <summary>The same job on the inch system: a UNC fastener and its tap drill.</summary>
        public const string UnifiedThreads = "unifiedThreads";

        /// <summary>How tight a shaft meets its hole: the allowance itself, not a plausible guess.</summary>
        public const string ShaftHoleFits = "shaftHoleFits";

        /// <summary>How thick a sheet-metal part is, by gauge number.</summary>
        public const string SheetGauge = "sheetGauge";

        /// <summary>Pipe by nominal size: outside diameter and wall thickness.</summary>
        public const string PipeSchedule = "pipeSchedule";

        /// <summary>What a kilogram of material costs and how fast it machines: an overridable market default.</summary>
        public const string MaterialStock = "materialStock";

        /// <summary>What an hour of each process costs to run: an overridable shop-rate default.</summary>
        public const string MachineRates = "machineRates";

        /// <summary>Every table this class carries, for a caller that wants the whole set.</summary>
        public static IReadOnlyList<string> Names => [MetricThreads, UnifiedThreads, ShaftHoleFits, SheetGauge, PipeSchedule, MaterialStock, MachineRates];

        /// <summary>The table with this name, or <c>false</c> when no table has that handle.</summary>
        public static bool TryGet(string name, out EngineeringTable? table)
        {
            // Lookup ignores case, and when no table matches, table comes back null along with
            // false.
            table = All.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
            return table is not null;
        }

        /// <summary>
        /// Indicative stock prices and rough-milling removal rates, by coarse material category.
        /// Will be stale, regional, and replaced by the operator's own supplier pricing.
        /// </summary>
        private static IReadOnlyList<TableRow> MaterialStockRows() =>
        [
            Stock("aluminum", 6.5, 55),
            Stock("steel", 2.2, 30),
            Stock("stainless", 6.0, 18),
            Stock("cast_iron", 1.8, 40),
            Stock("titanium", 38, 6),
            Stock("superalloy", 55, 3),
            Stock("brass", 9.5, 60),
            Stock("bronze", 11, 45),
            Stock("copper", 10.5, 50),
            Stock("magnesium", 5.5, 90),
            Stock("polymer", 4.0, 120),
        ];

        /// <summary>
        /// Values are boxed into object, so a reader has to cast each one back to double.
        /// </summary>
        private static TableRow Stock(string category, double pricePerKgUsd, double removalCm3PerMin) =>
            new(category, new Dictionary<string, object>
            {
                ["pricePerKgUsd"] = pricePerKgUsd,
                ["removalCm3PerMin"] = removalCm3PerMin,
            });

        /// <summary>
        /// What each process costs to run, the hourly counterpart to <see cref="MaterialStockRows"/>.
        /// <c>removalFactor</c> scales the stock's rough removal rate for the process. Indicative only.
        /// </summary>
        private static IReadOnlyList<TableRow> MachineRateRows() =>
        [
            Machine("milled3Axis", ratePerHourUsd: 75, setupMinutes: 30, removalFactor: 1.0),
            Machine("milled5Axis", ratePerHourUsd: 120, setupMinutes: 45, removalFactor: 0.6),
            Machine("turned", ratePerHourUsd: 65, setupMinutes: 25, removalFactor: 1.2),
        ];

        private static TableRow Machine(string process, double ratePerHourUsd, double setupMinutes, double removalFactor) =>
            new(process, new Dictionary<string, object>
            {
                ["ratePerHourUsd"] = ratePerHourUsd,
                ["setupMinutes"] = setupMinutes,
                ["removalFactor"] = removalFactor,
            });

        /// <summary>
        /// Rows are sorted by nominal diameter so the table order stays stable whatever order
        /// CoarsePitchByNominalMm enumerates in.
        /// </summary>
        private static IReadOnlyList<TableRow> MetricThreadRows() =>
            MetricThread.CoarsePitchByNominalMm
                .OrderBy(entry => entry.Key)
                .Select(entry => Thread(entry.Key, entry.Value))
                .ToList();

        /// <summary>
        /// Tap drill and basic minor diameter come from the nominal size and pitch rather than
        /// being written out, so each row always agrees with MetricThread.
        /// </summary>
        private static TableRow Thread(double nominalMm, double pitchMm)
        {
            var values = new Dictionary<string, object>
            {
                ["majorDiameterMm"] = nominalMm,
                ["pitchMm"] = pitchMm,
                ["tapDrillMm"] = MetricThread.TapDrillMm(nominalMm, pitchMm),
                ["minorDiameterMm"] = MetricThread.BasicMinorDiameterMm(nominalMm, pitchMm),
            };
            // The clearance key is present only for sizes FastenerClearance covers; a reader must
            // expect it to be absent for some rows.
            if (FastenerClearance.TryGetMediumClearanceMm(nominalMm, out double clearanceMm))
            {
                values["mediumClearanceHoleMm"] = clearanceMm;
            }

            // The row key is the designation text, not the number, and lookups are made by that
            // text.
            return new TableRow(MetricThread.NominalDesignation(nominalMm), values);
        }

        /// <summary>
        /// Inch values are kept as given and also converted to millimetres, rounded to three
        /// places; for example a 0.250 in major diameter gives 6.35 mm.
        /// </summary>
        private static TableRow Unified(string designation, double majorIn, int threadsPerInch, double tapDrillIn, double clearanceIn) =>
            new(designation, new Dictionary<string, object>
            {
                ["majorDiameterIn"] = majorIn,
                ["threadsPerInch"] = threadsPerInch,
                ["tapDrillIn"] = tapDrillIn,
                ["closeClearanceHoleIn"] = clearanceIn,
                ["majorDiameterMm"] = Math.Round(UnitConvert.InchesToMm(majorIn), 3),
                ["tapDrillMm"] = Math.Round(UnitConvert.InchesToMm(tapDrillIn), 3),
            });

        /// <summary>
        /// Deviations are in micrometres from nominal. For H7/g6 18-30 the hole is +0 to +21 and
        /// the shaft -7 to -20, so clearance runs from 7 to 41 um. Positive shaft values, as in k6
        /// and p6, mean interference.
        /// </summary>
        private static TableRow Fit(string designation, double holeLowerUm, double holeUpperUm, double shaftUpperUm, double shaftLowerUm) =>
            new(designation, new Dictionary<string, object>
            {
                ["holeLowerDeviationUm"] = holeLowerUm,
                ["holeUpperDeviationUm"] = holeUpperUm,
                ["shaftUpperDeviationUm"] = shaftUpperUm,
                ["shaftLowerDeviationUm"] = shaftLowerUm,
            });

        /// <summary>
        /// One gauge number gives a different thickness for steel than for aluminium, so both are
        /// stored under the same key.
        /// </summary>
        private static TableRow Gauge(string number, double steelMm, double aluminiumMm) =>
            new(number, new Dictionary<string, object>
            {
                ["steelThicknessMm"] = steelMm,
                ["aluminiumThicknessMm"] = aluminiumMm,
            });

        /// <summary>
        /// The key is the nominal pipe size text; outside diameter is fixed per size, and the wall
        /// thickness depends on the schedule.
        /// </summary>
        private static TableRow Pipe(string nps, double outsideDiameterMm, double schedule40Mm, double schedule80Mm) =>
            new(nps, new Dictionary<string, object>
            {
                ["outsideDiameterMm"] = outsideDiameterMm,
                ["schedule40WallMm"] = schedule40Mm,
                ["schedule80WallMm"] = schedule80Mm,
            });

        /// <summary>Every shared table, in a stable order.</summary>
        public static IReadOnlyList<EngineeringTable> All { get; } =
        [
            new EngineeringTable(MetricThreads, "millimetres", "ISO 261 / ISO 262 coarse series; tapping drill per ISO 2306, medium clearance hole per ISO 273", MetricThreadRows()),
            new EngineeringTable(UnifiedThreads, "inches", "ASME B1.1 UNC coarse series",
            [
                Unified("#4-40", 0.112, 40, 0.0890, 0.1160),
                Unified("#6-32", 0.138, 32, 0.1065, 0.1440),
                Unified("#8-32", 0.164, 32, 0.1360, 0.1695),
                Unified("#10-24", 0.190, 24, 0.1495, 0.1960),
                Unified("1/4-20", 0.250, 20, 0.2010, 0.2570),
                Unified("5/16-18", 0.3125, 18, 0.2570, 0.3230),
                Unified("3/8-16", 0.375, 16, 0.3125, 0.3860),
                Unified("7/16-14", 0.4375, 14, 0.3680, 0.4531),
                Unified("1/2-13", 0.500, 13, 0.4219, 0.5156),
                Unified("5/8-11", 0.625, 11, 0.5312, 0.6406),
                Unified("3/4-10", 0.750, 10, 0.6562, 0.7656),
                Unified("1-8", 1.000, 8, 0.8750, 1.0156),
            ]),
            new EngineeringTable(ShaftHoleFits, "micrometres of deviation on the nominal diameter", "ISO 286-2 hole-basis fits, common grades, for the stated diameter band",
            [
                Fit("H7/g6 (sliding) 6-10", 0, 15, -5, -14),
                Fit("H7/g6 (sliding) 10-18", 0, 18, -6, -17),
                Fit("H7/g6 (sliding) 18-30", 0, 21, -7, -20),
                Fit("H7/g6 (sliding) 30-50", 0, 25, -9, -25),
                Fit("H7/h6 (locational) 18-30", 0, 21, 0, -13),
                Fit("H7/k6 (transition) 18-30", 0, 21, 15, 2),
                Fit("H7/p6 (press) 18-30", 0, 21, 35, 22),
                Fit("H8/f7 (running) 18-30", 0, 33, -20, -41),
                Fit("H11/c11 (loose) 18-30", 0, 130, -110, -240),
            ]),
            new EngineeringTable(SheetGauge, "millimetres", "steel and aluminium sheet thickness by gauge number",
            [
                Gauge("10", 3.416, 2.588),
                Gauge("12", 2.657, 2.052),
                Gauge("14", 1.897, 1.628),
                Gauge("16", 1.519, 1.291),
                Gauge("18", 1.214, 1.024),
                Gauge("20", 0.912, 0.813),
                Gauge("22", 0.759, 0.643),
                Gauge("24", 0.607, 0.511),
                Gauge("26", 0.455, 0.404),
            ]),
            new EngineeringTable(PipeSchedule, "millimetres", "ASME B36.10M carbon steel pipe, outside diameter and wall thickness",
            [
                Pipe("NPS 1/2", 21.3, 2.77, 3.73),
                Pipe("NPS 3/4", 26.7, 2.87, 3.91),
                Pipe("NPS 1", 33.4, 3.38, 4.55),
                Pipe("NPS 1-1/2", 48.3, 3.68, 5.08),
                Pipe("NPS 2", 60.3, 3.91, 5.54),
                Pipe("NPS 3", 88.9, 5.49, 7.62),
                Pipe("NPS 4", 114.3, 6.02, 8.56),
                Pipe("NPS 6", 168.3, 7.11, 10.97),
                Pipe("NPS 8", 219.1, 8.18, 12.70),
            ]),
            // Indicative market/operating data: a static snapshot, flagged in its source and
            // deliberately overridable by the operator's own pricing - never compliance data.
            new EngineeringTable(MaterialStock, "USD per kilogram; removal rate in cubic centimetres per minute", "Indicative mill and bar stock prices with rough-milling removal rates, North America, 2026-08. Unlike every other table here these are market prices, not a standard: they go stale, they vary by region and supplier, and they are a default to be overridden.", MaterialStockRows()),
            new EngineeringTable(MachineRates, "USD per hour; setup in minutes; removal factor is dimensionless", "Indicative shop rates, North America, 2026-08. A market price, not a standard - see materialStock.", MachineRateRows()),
        ];
    }
}
