namespace Vellafen.FeatureEngine.DesignReasoning;

/// <summary>
/// Preliminary, first-pass engineering sizing formulas. Every result is a
/// physics-labelled *estimate* with stated assumptions — never a guarantee.
/// </summary>
public static partial class PreliminarySizing
{
    /// <summary>
    /// Standard gravity, used so that a mass given in kg becomes a weight in N. For example, 10 kg
    /// gives 98.07 N.
    /// </summary>
    public const double Gravity = 9.80665; // m/s^2
    public const double UltimateShearFactor = 0.6;
    public const double MaxShearStressYieldFactor = 0.5;

    public static double KgToNewton(double kg) => kg * Gravity;
    public static double MmToM(double mm) => mm / 1000.0;
    public static double MToMm(double m) => m * 1000.0;
    /// <summary>
    /// One revolution is 2π rad and a minute is 60 s, so 60 rpm gives 2π rad/s.
    /// </summary>
    public static double RpmToRadPerSec(double rpm) => rpm * 2.0 * Math.PI / 60.0;
}

public static partial class PreliminarySizing
{
    /// <summary>Metric coarse-thread nominal size (mm) and tensile stress area (mm²).</summary>
    public static readonly IReadOnlyList<(string Size, double NominalMm, double TensileAreaMm2)> MetricBolts = new[]
    {
        ("M3", 3.0, 5.03), ("M4", 4.0, 8.78), ("M5", 5.0, 14.2), ("M6", 6.0, 20.1),
        ("M8", 8.0, 36.6), ("M10", 10.0, 58.0), ("M12", 12.0, 84.3), ("M16", 16.0, 157.0),
        ("M20", 20.0, 245.0), ("M24", 24.0, 353.0), ("M30", 30.0, 561.0), ("M36", 36.0, 817.0),
    };

    /// <summary>Common property classes: yield (MPa) and ultimate (MPa).</summary>
    public static readonly IReadOnlyDictionary<string, (double Yield, double Ultimate)> BoltClasses =
        new Dictionary<string, (double, double)>
        {
            // The key is the property-class string. A class missing from this table makes the bolt
            // sizer fall back to the weakest (4.6) values.
            ["4.6"] = (225.0, 400.0),
            ["8.8"] = (600.0, 800.0),
            ["10.9"] = (830.0, 1040.0),
            ["12.9"] = (970.0, 1220.0),
        };

    /// <summary>
    /// Selects the smallest standard bolt (and count, if preferred) whose
    /// shear capacity covers the applied load with the requested factor of
    /// safety. Shear strength is taken as 0.6× ultimate tensile (conservative
    /// rule of thumb), tensile stress area, and shear load is assumed to be
    /// shared equally across the fasteners.
    /// </summary>
    public static BoltGroupResult SizeBoltGroupForShear(
        double shearLoadN,
        double safetyFactor = 2.0,
        string propertyClass = "8.8",
        int preferredCount = 4,
        string minSize = "M4")
    {
        if (shearLoadN <= 0.0) throw new ArgumentOutOfRangeException(nameof(shearLoadN), "Load must be positive.");
        if (safetyFactor <= 0.0) throw new ArgumentOutOfRangeException(nameof(safetyFactor));

        // An unknown class falls back to the weakest tabulated entry, and the result carries the
        // class actually used.
        if (!BoltClasses.TryGetValue(propertyClass, out var pc)) { pc = BoltClasses["4.6"]; propertyClass = "4.6"; }
        var requiredCapacity = shearLoadN * safetyFactor;
        // IndexOfSize already returns 0 for an unknown size, so an unrecognised minSize starts the
        // search at M3.
        var minIdx = Math.Max(0, IndexOfSize(minSize));

        // Counts are the outer loop and run in ascending order. The fewest bolts is therefore
        // fixed first, and only then the smallest size that works at that count. For this reason a
        // small preferredCount can still yield large bolts.
        foreach (var n in CandidateCounts(preferredCount))
        {
            for (var i = minIdx; i < MetricBolts.Count; i++)
            {
                var (size, _, area) = MetricBolts[i];
                // MPa·1e6 gives Pa and mm²/1e6 gives m², so the two factors cancel to MPa·mm² = N.
                // For example, an M8 in class 8.8 gives 0.6·800·36.6 ≈ 17.6 kN.
                var perBolt = UltimateShearFactor * pc.Ultimate * 1e6 * (area / 1e6); // N per bolt
                var total = perBolt * n;
                // Meeting the target exactly counts as a pass. The realized SF reported is
                // total/load, which is at least the requested SF.
                if (total >= requiredCapacity)
                {
                    return new BoltGroupResult(
                        size, propertyClass, n, perBolt, total,
                        shearLoadN, safetyFactor, total / shearLoadN,
                        Formula: "n·(0.6·UTS·A_s) ≥ SF·V ; A_s = tensile stress area",
                        Assumptions: new[]
                        {
                                "Shear strength taken as 0.6× ultimate tensile on the tensile stress area (threads in shear plane — conservative).",
                                "Load assumed shared equally across bolts (concentric group, rigid plates).",
                                "No prying, bending, or bearing/tear-out check — verify plate thickness and edge distance separately.",
                        });
                }
            }
        }

        // Fall back to the largest bolt with a big count and report what is achieved.
        var (bigSize, _, bigArea) = MetricBolts[^1];
        // The largest candidate count is at least 24. A preferredCount above 24 raises it further.
        var bigCount = CandidateCounts(preferredCount).Last();
        // This result is returned even when it falls short. The caller must compare
        // RealizedSafetyFactor against SafetyFactor to detect the shortfall.
        var biggestPerBolt = UltimateShearFactor*pc.Ultimate*1e6 * (bigArea / 1e6);
        var biggestTotal = biggestPerBolt * bigCount;
        return new BoltGroupResult(
            bigSize, propertyClass, bigCount, biggestPerBolt, biggestTotal,
            shearLoadN, safetyFactor, biggestTotal / shearLoadN,
            Formula: "n·(0.6·UTS·A_s) ≥ SF·V (capped at largest standard size)",
            Assumptions: new[]
            {
                    "Required capacity exceeds a small group of the largest tabulated bolt — reconsider the joint (more bolts, welded/keyed connection, or a larger custom fastener).",
            });
    }

    private static int IndexOfSize(string size)
    {
        for (var i = 0; i < MetricBolts.Count; i++)
            if (string.Equals(MetricBolts[i].Size, size, StringComparison.OrdinalIgnoreCase)) return i;
        // An unmatched size maps to the first (smallest) table entry, and the match ignores case.
        return 0;
    }

    private static IReadOnlyList<int> CandidateCounts(int preferred)
    {
        // A list with Contains keeps each count once, so a preferred value already in the standard
        // set is not tried twice.
        var set = new List<int>();
        foreach (var c in new[] { preferred, 4, 6, 8, 12, 16, 24 })
            if (c >= 1 && !set.Contains(c)) set.Add(c);
        // The ascending order is what lets the caller take the last element as the largest count.
        return set.OrderBy(x => x).ToList();
    }

    /// <summary>
    /// Solid round shaft diameter from steady torsion only, using the
    /// maximum-shear-stress rule with a safety factor:
    /// τ_allow = 0.5·σ_y / SF,   d = ∛(16·T / (π·τ_allow)).
    /// </summary>
    public static ShaftResult SizeShaftForTorque(double torqueNm, MaterialGrade material, double safetyFactor = 2.0)
    {
        if (torqueNm <= 0.0) throw new ArgumentOutOfRangeException(nameof(torqueNm));
        // τ_allow is kept in Pa. For example, σ_y = 250 MPa with SF 2 gives 62.5 MPa.
        var allow = MaxShearStressYieldFactor * material.YieldMPa * 1e6 / safetyFactor; // Pa
        // The result is in metres. For example, T = 100 N·m with τ_allow = 62.5 MPa gives d ≈
        // 0.0201 m, which is 20.1 mm.
        var dM = Math.Cbrt(16.0 * torqueNm / (Math.PI * allow));
        return new ShaftResult(
            DiameterMm: MToMm(dM), TorqueNm: torqueNm, BendingMomentNm: 0.0,
            AllowableShearMPa: allow / 1e6, SafetyFactor: safetyFactor,
            Formula: "d = ∛(16·T / (π·τ_allow)),  τ_allow = 0.5·σ_y / SF",
            Assumptions: new[]
            {
                    $"Material {material.Name}: σ_y = {material.YieldMPa:F0} MPa.",
                    "Steady (non-fatigue) torsion only; maximum-shear-stress theory.",
                    "Solid round cross-section; no stress-concentration (keyway/step) factor — add a fatigue check for rotating shafts.",
            });
    }

    /// <summary>
    /// Solid round shaft diameter under combined bending + torsion
    /// using the ASME-simplified rule:
    /// d = ∛( (16/(π·τ_allow))·√(M² + T²) ),  τ_allow = 0.5·σ_y/SF.
    /// (Equivalent to the code torsional-bending-shear formula τ =
    /// 16·√(Km²M² + Kt²T²)/(π·d³) with Km = Kt = 1.)
    /// </summary>
    public static ShaftResult SizeShaftForBendingAndTorsion(
        double bendingMomentNm, double torqueNm, MaterialGrade material, double safetyFactor = 2.0)
    {
        // Zero is allowed for either moment. With M = 0 this reduces to the torsion-only diameter,
        // and with both at zero d = 0.
        if (bendingMomentNm < 0.0 || torqueNm < 0.0) throw new ArgumentOutOfRangeException();
        var allow = MaxShearStressYieldFactor * material.YieldMPa * 1e6 / safetyFactor;
        // The root of M² + T² is the equivalent moment. For example, M = 30 and T = 40 give 50
        // N·m.
        var combined = Math.Sqrt(bendingMomentNm * bendingMomentNm + torqueNm * torqueNm);
        var dM = Math.Cbrt(16.0 * combined / (Math.PI * allow));
        return new ShaftResult(
            DiameterMm: MToMm(dM), TorqueNm: torqueNm, BendingMomentNm: bendingMomentNm,
            AllowableShearMPa: allow / 1e6, SafetyFactor: safetyFactor,
            Formula: "d = ∛( (16/(π·τ_allow))·√(M²+T²) ),  τ_allow = 0.5·σ_y / SF  (ASME max-shear)",
            Assumptions: new[]
            {
                    $"Material {material.Name}: σ_y = {material.YieldMPa:F0} MPa.",
                    "Static combined loading; ASME maximum-shear-stress theory with SF on yield.",
                    "No fatigue/stress-concentration factors (Km, Kt = 1). For a rotating shaft under reversed bending, add a Soderberg/Goodman fatigue check.",
            });
    }

    /// <summary>
    /// Required dynamic capacity C of a bearing for a given equivalent radial
    /// load and target life: L10 = (C/P)^p · 10⁶ rev (p = 3 ball, 10/3 roller),
    /// hence C = P·(L10/10⁶)^(1/p).
    /// </summary>
    public static BearingResult SizeBearingForRadialLoad(double radialLoadN, double lifeHours, double rpm, bool rollerBearing = false)
    {
        // All three inputs must be strictly positive. A zero life or speed would give zero
        // revolutions and a zero rating.
        if (radialLoadN <= 0.0 || lifeHours <= 0.0 || rpm <= 0.0) throw new ArgumentOutOfRangeException();
        var p = rollerBearing ? 10.0 / 3.0 : 3.0;
        // Hours × 60 × rpm gives revolutions. For example, 10 000 h at 1 500 rpm gives 9e8 rev,
        // which is 900 million.
        var l10Millions = lifeHours * 60.0 * rpm / 1e6; // revolutions in millions
        // Taking a fractional power of L10 in millions gives C/P. For example, a ball bearing at
        // 900 million rev has 900^(1/3) ≈ 9.65, so C ≈ 9.65·P.
        var c = radialLoadN * Math.Pow(l10Millions, 1.0 / p);
        return new BearingResult(
            RequiredDynamicRatingN: c, RadialLoadN: radialLoadN, LifeHours: lifeHours, Rpm: rpm,
            Formula: "C = P·(L10)^(1/p),  L10 in 10⁶ rev,  p = 3 (ball) | 10/3 (roller)",
            Assumptions: new[]
            {
                    rollerBearing ? "Roller bearing exponent p = 10/3." : "Ball bearing exponent p = 3.",
                    "Equivalent load P taken equal to the pure radial load (no axial/thrust or rotation factors).",
                    "Select a catalogue bearing whose rated C meets or exceeds this value; confirm static rating C0 for shock loads.",
            });
    }

    /// <summary>
    /// Tip deflection of a cantilever (load at tip) with solid round section:
    /// δ = F·L³ / (3·E·I),  I = π·d⁴/64.
    /// </summary>
    public static DeflectionResult CantileverTipDeflection(double loadN, double lengthMm, double diameterMm, MaterialGrade material)
    {
        if (loadN <= 0.0 || lengthMm <= 0.0 || diameterMm <= 0.0) throw new ArgumentOutOfRangeException();
        var lengthM = MmToM(lengthMm);
        var dM = MmToM(diameterMm);
        // GPa is converted to Pa so the whole formula runs in SI units before the result goes back
        // to mm.
        var e = material.ElasticModulusGPa * 1e9;
        // The diameter enters at the fourth power. For example, d = 20 mm gives I ≈ 7.85e-9 m⁴.
        var i = Math.PI * Math.Pow(dM, 4) / 64.0;
        // For example, F = 100 N, L = 0.5 m and E = 200 GPa with d = 20 mm give 12.5/4712 ≈
        // 2.65e-3 m, which is 2.65 mm.
        var deflMm = MToMm(loadN * Math.Pow(lengthM, 3) / (3.0 * e * i));
        return new DeflectionResult(
            TipDeflectionMm: deflMm, LoadN: loadN, LengthMm: lengthMm, DiameterMm: diameterMm,
            Formula: "δ = F·L³/(3·E·I),  I = π·d⁴/64",
            Assumptions: new[]
            {
                    $"Material {material.Name}: E = {material.ElasticModulusGPa:F0} GPa.",
                    "End-loaded cantilever, solid round section, small-deflection linear-elastic bending.",
                    "Self-weight and shear deflection neglected (slender-beam assumption).",
            });
    }

    /// <summary>
    /// Static torque (N·m) a motor must exert to support a gravity load acting
    /// at a moment arm: T = SF·F·r.
    /// </summary>
    public static TorqueResult RequiredDriveTorque(double loadN, double momentArmMm, double safetyFactor = 1.5)
    {
        if (loadN <= 0.0 || momentArmMm <= 0.0) throw new ArgumentOutOfRangeException();
        // The arm is converted from mm to m so the torque comes out in N·m. For example, 98.07 N
        // at 200 mm with SF 1.5 gives 29.4 N·m.
        var torqueNm = safetyFactor * loadN * MmToM(momentArmMm);
        return new TorqueResult(
            RequiredTorqueNm: torqueNm, LoadN: loadN, MomentArmMm: momentArmMm, SafetyFactor: safetyFactor,
            Formula: "T = SF·F·r",
            Assumptions: new[]
            {
                    "Static (gravity-holding) torque about the pivot; worst case = arm horizontal.",
                    "Dynamic/inertial torque for acceleration NOT included — add J·α for fast motion.",
                    "Friction and gearbox efficiency not included; size the motor with additional margin.",
            });
    }
}
