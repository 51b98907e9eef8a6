namespace Vellafen.Drawings.Execution;

/// <summary>A view the drawing left without dimensions: its name and its kind.</summary>
public sealed record UndimensionedView(string ViewName, string Kind);
