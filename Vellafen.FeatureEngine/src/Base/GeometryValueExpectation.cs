namespace Vellafen.FeatureEngine.Base
{
    /// <summary>One metric's engine-predicted value for a created feature —
    /// what <see cref="Verifier"/> checks the model's reported value (or the
    /// reruled record's measurement) against.</summary>
    public sealed record GeometryValueExpectation(
        /// <summary>Which metric the value is in.</summary>
        GeometryValueMetric Metric,

        /// <summary>The engine's predicted value.</summary>
        double Expected,

        /// <summary>Maximum acceptable relative deviation.</summary>
        double RelativeTolerance,

        /// <summary>Reporting text naming the constraint and target.</summary>
        string Description);
}
