using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// A component left out of Stages 1-3, and the verdict says why. This is the
/// difference between "the patterning rule found nothing" and "the churn
/// cap tripped": the first is a picture about the part, the second is a bug
/// in the tool that happens to look the same until it is listed.
/// </summary>
public sealed record LeftOutComponent(string Path, ComponentDisposition Why);
