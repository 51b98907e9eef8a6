namespace Vellafen.Drawings.Model;

/// <summary>A view the view-set solver proposes: its kind, whether the part needs it, and why.</summary>
public sealed record ProposedView(string Kind, bool Required, string Reason);
