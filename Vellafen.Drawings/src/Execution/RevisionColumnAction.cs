/*
 * Three column actions, Delete, Insert and Move, numbered zero to two.
 */
namespace Vellafen.Drawings.Execution;

public enum RevisionColumnAction
{
    Delete,
    Insert,
    Move,
}
