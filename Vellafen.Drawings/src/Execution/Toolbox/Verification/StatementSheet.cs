namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>The sheet a statement ran on, with its width and height in metres.</summary>
public sealed record StatementSheet(string Id, double WidthM, double HeightM);
