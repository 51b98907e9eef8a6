namespace Vellafen.Shared;

/// <summary>How a protected-path decision came out.</summary>
public enum ProtectedPathOutcome
{
    Allowed,
    ApprovalRequired,
    Undecidable,
    RulesCannotBeRead = Undecidable,
    Attention = ApprovalRequired,
    Block = Undecidable,
}
