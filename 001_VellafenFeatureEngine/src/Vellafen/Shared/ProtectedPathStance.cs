namespace Vellafen.Shared;

/// <summary>How strictly a protected-path decision is enforced: FailClosed refuses on any refusing verdict, RulesOnly only on a matched rule.</summary>
public enum ProtectedPathStance
{
    FailClosed,
    RulesOnly,
    Guarded,
    AbsentMeansRefused,
}
