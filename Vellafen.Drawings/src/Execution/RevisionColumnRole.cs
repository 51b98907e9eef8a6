/*
 * Six column roles, numbered zero to five, with Other the last.
 */
namespace Vellafen.Drawings.Execution;

public enum RevisionColumnRole
{
    Date,
    ChangedBy,
    Revision,
    Description,
    ApprovedBy,
    Other,
}
