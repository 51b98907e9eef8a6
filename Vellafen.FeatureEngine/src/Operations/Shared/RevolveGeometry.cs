/*
 * Carries one revolve's settings to the SolidWorks feature manager. EndConditions turns a
 * direction mode into the single-direction flag and the two end-condition codes that fill a
 * RevolveGeometry. Invoke passes the record's fields, mixed with fixed literals, to
 * FeatureRevolve2 and returns the feature it creates.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.Shared;

public sealed record RevolveGeometry(
    bool SingleDir,
    bool IsSolid,
    int Dir1Type,
    int Dir2Type,
    double Dir1Angle,
    double Dir2Angle,
    bool ReverseDir,
    bool IsThin,
    double ThinThickness,
    bool Merge,
    bool IsCut);

public static class RevolveFeatureBuilder
{
    /// <summary>
    /// Arguments follow FeatureRevolve2's parameter order, not the record's, since IsThin and IsCut
    /// move ahead of ReverseDir. Reordering the record's fields needs no change here, but
    /// reordering these arguments does.
    /// </summary>
    public static IFeature Invoke(
        IFeatureManager featureManager,
        RevolveGeometry geometry) =>
        featureManager.FeatureRevolve2(
            geometry.SingleDir,
            geometry.IsSolid,
            geometry.IsThin,
            geometry.IsCut,
            geometry.ReverseDir,
            false,
            geometry.Dir1Type,
            geometry.Dir2Type,
            geometry.Dir1Angle,
            geometry.Dir2Angle,
            false,
            false,
            0d,
            0d,
            0,
            geometry.ThinThickness,
            0d,
            geometry.Merge,
            false,
            true);

    /// <summary>
    /// Single, and any mode not listed, falls to the default arm and gives (true, Blind, Blind).
    /// </summary>
    public static (bool SingleDir, int Dir1Type, int Dir2Type) EndConditions(RevolveDirectionMode mode)
    {
        return mode switch
        {
            RevolveDirectionMode.MidPlane => (true, (int)swEndConditions_e.swEndCondMidPlane, (int)swEndConditions_e.swEndCondBlind),
            RevolveDirectionMode.TwoDirection => (false, (int)swEndConditions_e.swEndCondBlind, (int)swEndConditions_e.swEndCondBlind),
            _ => (true, (int)swEndConditions_e.swEndCondBlind, (int)swEndConditions_e.swEndCondBlind),
        };
    }
}
