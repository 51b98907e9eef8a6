/*
 * Three fill-in sources, numbered zero to two in declaration order.
 */
namespace Vellafen.Drawings.Execution;

public enum FillInSource
{
    ReferenceDrawing,
    CompanyTemplate,
    Authored,
}
