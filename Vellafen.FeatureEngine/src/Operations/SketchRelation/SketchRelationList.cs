using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SketchRelation;

/// <summary>
/// COM boundary for sketch relation management.
///
/// <para><c>GetRelations</c> returns a COM-authored variant array; it is
/// normalized here before it reaches strongly typed callers.</para>
/// </summary>
internal static class SketchRelationList
{
    /// <summary>Relation filter value selecting all relations.</summary>
    internal const int AllRelations = 0;

    /// <summary>Relation filter value selecting over-defining relations.</summary>
    internal const int OverDefiningRelations = 2;

    /// <summary>
    /// Reading RelationManager on a released or failed sketch throws; both COM failure kinds
    /// collapse to null so callers get one "unavailable" signal.
    /// </summary>
    internal static ISketchRelationManager? Manager(ISketch? sketch)
    {
        try
        {
            return sketch?.RelationManager;
        }
        catch (ExternalException)
        {
            return null;
        }
        catch (InvalidComObjectException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the relation list for <paramref name="filter"/>, normalizing the
    /// returned variant array into concrete <see cref="SketchRelation"/>
    /// references.
    ///
    /// <para>Returns <c>null</c> when the COM call fails or the payload cannot
    /// be normalized, so callers can distinguish "verified empty" from
    /// "verification unavailable".</para>
    /// </summary>
    internal static List<SolidWorks.Interop.sldworks.SketchRelation>? Read(ISketch? sketch, int filter)
    {
        ISketchRelationManager? manager = Manager(sketch);

        if (manager is null)
            return null;

        object raw;

        try
        {
            raw = manager.GetRelations(filter);
        }
        catch (ExternalException)
        {
            return null;
        }
        catch (InvalidComObjectException)
        {
            return null;
        }

        var relations = new List<SolidWorks.Interop.sldworks.SketchRelation>();

        // A null payload is read as "no relations" and gives an empty list, while any other
        // non-array shape gives null, meaning the read could not be verified.
        if (raw is not object[] items)
            return raw is null ? relations : null;

        foreach (object item in items)
        {
            // Elements that are not SketchRelation are dropped silently, so the result may be
            // shorter than the raw array.
            if (item is SolidWorks.Interop.sldworks.SketchRelation relation)
                relations.Add(relation);
        }

        return relations;
    }

    /// <summary>Total relation count on <paramref name="sketch"/>.</summary>
    internal static int? Count(ISketch? sketch)
    {
        ISketchRelationManager? manager = Manager(sketch);

        if (manager is null)
            return null;

        try
        {
            // This count always uses the all-relations filter, regardless of any filter used with
            // Read.
            return manager.GetRelationsCount(AllRelations);
        }
        catch (ExternalException)
        {
            return null;
        }
        catch (InvalidComObjectException)
        {
            return null;
        }
    }

    /// <summary>
    /// Numeric <c>swConstraintType_e</c> of <paramref name="relation"/>, or
    /// <c>null</c> when the query fails.
    /// </summary>
    internal static int? TypeOf(SolidWorks.Interop.sldworks.SketchRelation relation)
    {
        try
        {
            return ((ISketchRelation)relation).GetRelationType();
        }
        catch (ExternalException)
        {
            return null;
        }
        catch (InvalidComObjectException)
        {
            return null;
        }
    }

    /// <summary>
    /// Entities referenced by <paramref name="relation"/>, normalized to an
    /// array.  Returns <c>null</c> when the query fails,
    /// <see cref="System.Array.Empty{T}"/> when it holds none.
    /// </summary>
    internal static object[]? EntitiesOf(SolidWorks.Interop.sldworks.SketchRelation relation)
    {
        try
        {
            // A non-array result, including null, becomes an empty array so callers tell "no
            // entities" from a failed query, which is null.
            return ((ISketchRelation)relation).GetEntities() is object[] items ? items : System.Array.Empty<object>();
        }
        catch (ExternalException)
        {
            return null;
        }
        catch (InvalidComObjectException)
        {
            return null;
        }
    }
}
