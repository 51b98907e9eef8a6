/*
 * Three change kinds, Appeared, Disappeared and Altered, numbered zero to two.
 */
namespace Vellafen.Drawings.Execution.Toolbox.Verification;

public enum DdmChangeKind
{
    Appeared,
    Disappeared,
    Altered,
}
