/*
 * Three dimension sources, numbered zero to two in declaration order.
 */
namespace Vellafen.Drawings.Planning;

public enum ModelDimensionSource
{
    TheModel,
    TheSheetAsTheReferenceDraws,
    NoneForAnAssembly,
}
