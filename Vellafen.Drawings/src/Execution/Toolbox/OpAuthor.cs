/*
 * A single case; Model is an alias holding Agent's value, zero.
 */
namespace Vellafen.Drawings.Execution.Toolbox;

public enum OpAuthor
{
    Agent,
    Model = Agent,
}
