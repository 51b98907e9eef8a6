namespace Vellafen.Drawings.Reference;

/// <summary>
/// One value a convention was observed with, and the distinct drawing fingerprints backing it.
/// </summary>
public sealed record ValueSupport(string Value, IReadOnlySet<string> Fingerprints);
