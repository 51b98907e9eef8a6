namespace Vellafen.Drawings.Reference;

/// <summary>
/// One drawn model a sheet label refers to, named by its saved path, with the reason it matched.
/// </summary>
public sealed record ReferenceModelMatch(string ModelPath, string Reason);
