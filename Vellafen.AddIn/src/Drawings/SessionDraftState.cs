namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
///     A drawing the learn-mode session is holding: the file name its saves go under, and its standing.
/// </summary>
public sealed record SessionDraftState(string FileName, SessionDraftStanding Standing);
