/*
 * Labels of geometric effect: none, material added or removed, topology or geometry changes.
 */
namespace Vellafen.FeatureEngine.Base;

public enum GeometricEffect
{
    None,
    AddsMaterial,
    RemovesMaterial,
    ChangesTopology,
    ReplicatesTopology,
    PreservesTopology,
    ChangesGeometry,
}
