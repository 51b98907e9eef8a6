namespace Vellafen.Shared;

/// <summary>How strictly a protected-path decision is enforced: FailClosed refuses on any refusing verdict, RulesOnly only on a matched rule.</summary>
public enum ProtectedPathStance
{
    FailClosed,
    RulesOnly,
    Guarded,
    AbsentMeansRefused,

    /// <summary>A write the user started on files of their own choosing (a replica's model and destination): any refusing verdict stops it.</summary>
    UserProtected,
}
