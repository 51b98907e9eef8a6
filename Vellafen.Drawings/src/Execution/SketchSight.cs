/*
 * Three sight cases, Shown, Hidden and Covered, numbered zero to two.
 */
namespace Vellafen.Drawings.Execution;

public enum SketchSight
{
    Shown,
    Hidden,
    Covered,
}
