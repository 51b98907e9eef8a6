using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Model;

/// <summary>
/// A cut plane worth recommending, with the reasons it was worth recommending.
/// </summary>
/// <remarks>
/// The reasons travel with the number because the number is what people paste into a drawing
/// note, and a note that says <c>Z=12</c> with no explanation invites somebody to move a
/// section line that was placed where the detail is.
/// </remarks>
public sealed record SectionPlaneRecommendation(
    int NormalAxis,
    double OffsetMm,
    double OffsetFromCentreMm,
    int ExposedHoleCount,
    IReadOnlyList<string> ExposedFeatures,
    string Reason);
