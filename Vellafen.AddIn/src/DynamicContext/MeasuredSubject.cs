namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>What a measurement in an answer measured.</summary>
public enum MeasuredSubject
{
    Mass,
    Envelope,
    EnvelopeAxes,
    SolidBodyCount,
    ComponentCount,
    BoltCircle,
    Material,
}
