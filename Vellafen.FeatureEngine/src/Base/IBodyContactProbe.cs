/*
 * Classifies how two bodies, given by index, contact each other, returning a BodyContact.
 */
namespace Vellafen.FeatureEngine.Base;

public interface IBodyContactProbe
{
    BodyContact Classify(int indexA, int indexB, bool distinguishInterference);
}
