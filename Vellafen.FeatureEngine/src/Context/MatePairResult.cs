namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// The face pair to offer a mate over, or nothing when the context has no
/// complementary pair and the caller should ask the operator for faces.
/// </summary>
public sealed record MatePairResult(
    bool Resolved,
    string FaceId1,
    string FaceId2,
    double Confidence,
    bool Ambiguous,
    string Reason,
    IReadOnlyList<MatePairOption>? Alternatives = null);
