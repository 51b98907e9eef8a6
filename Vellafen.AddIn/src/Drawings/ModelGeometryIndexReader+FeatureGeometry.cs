using System;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.FastenerInsert.Sources;

namespace Vellafen.AddIn.Core.Drawings;

public sealed partial class ModelGeometryIndexReader
{
    /// <summary>Features read from one component's tree.</summary>
    private const int MaxFeaturesPerComponent = 40;

    /// <summary>Ceiling on component features for the whole index, so a large assembly cannot stall the read.</summary>
    private const int MaxComponentFeatures = 400;

    /// <summary>Dimensions kept per feature.</summary>
    private const int MaxDimensionsPerFeature = 12;

    /// <summary>
    /// The nominal standard screw size nearest a measured hole diameter.
    /// </summary>
    private static Func<double, double> NearestStandardScrewMm
        => diameter => StandardScrewSizes.NearestByHoleDiameter(diameter).NominalMm;
}
