namespace Vellafen.AddIn.Core.Drawings.Agent;

/// What one try of a drawing write was worth.
internal abstract record DrawingsWriteAnswer
{
  /// <summary>
  /// The private constructor keeps the set of outcomes closed: only the three nested records can
  /// derive, so a switch over Reached, Refused and Asks covers every case.
  /// </summary>
  private DrawingsWriteAnswer() { }

  /// The try stood. Whatever `Answer` carries is what the model is told. `Changed` is whether
  /// the file on disk is now a state this turn wrote.
  public sealed record Reached(DrawingsToolAnswer Answer, bool Changed) : DrawingsWriteAnswer;

  /// The try did not stand, and the change is gone. The turn stops here, with a refusal the
  /// model is told to speak.
  public sealed record Refused(DrawingsToolAnswer Answer) : DrawingsWriteAnswer;

  /// The try did not stand, and the change may survive it; the user is asked what to do next.
  public sealed record Asks(DrawingsTurnChoice Choice) : DrawingsWriteAnswer;
}
