namespace Vellafen.Shared;

/// <summary>Whether a document may be attached to a turn.</summary>
public enum DocumentAdmissionVerdict
{
    Admitted,
    RouteCannotReadDocument,
    ExceedsModelContext,
}
