using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.swconst;
using Vellafen.Drawings.Reference;

namespace Vellafen.Drawings.Execution;

/*
 The tolerance types a dimension can be stated with.

   none       no tolerance
   bilateral  two deviations from the nominal, one above it and one below it
   symmetric  an equal deviation either side of the nominal
   limit      the two limits stated outright
   basic      the dimension framed
   minimum    a minimum dimension
   maximum    a maximum dimension
*/

public static class DrawingDimensionToleranceKinds
{
    public const string None = "none";
    public const string Bilateral = "bilateral";
    public const string Symmetric = "symmetric";
    public const string Limit = "limit";
    public const string Basic = "basic";
    public const string Minimum = "minimum";
    public const string Maximum = "maximum";
    /// <summary>
    /// Named searches this list, so a kind left out of it can never be read back.
    /// </summary>
    public static readonly IReadOnlyList<string> All = [
        None,
        Bilateral,
        Symmetric,
        Limit,
        Basic,
        Minimum,
        Maximum,
    ];

    /// <summary>
    /// Normalizes the kind by trimming and lower-casing before matching, so " Bilateral " maps like
    /// "bilateral"; a null kind is treated as empty and, like any unknown kind, yields null rather
    /// than throwing.
    /// </summary>
    public static int? ToSolidWorks(string kind) => (kind ?? "").Trim().ToLowerInvariant() switch
    {
        None => (int)swTolType_e.swTolNONE,
        Bilateral => (int)swTolType_e.swTolBILAT,
        Symmetric => (int)swTolType_e.swTolSYMMETRIC,
        Limit => (int)swTolType_e.swTolLIMIT,
        Basic => (int)swTolType_e.swTolBASIC,
        Minimum => (int)swTolType_e.swTolMIN,
        Maximum => (int)swTolType_e.swTolMAX,
        _ => null
    };

    /*
     Whether the kind carries the deviation (a two-deviation bilateral or a one-deviation symmetric) or names
     the two limits (a limit) outright.
    */
    public static bool CarriesLimits(string kind) => ToSolidWorks(kind) is (int)swTolType_e.swTolBILAT or (int)swTolType_e.swTolSYMMETRIC
        or (int)swTolType_e.swTolLIMIT;

    /*
     Whether Maximum and Minimum are to be read back as the two values of a bilateral or a limit tolerance.
    */
    public static bool StatesBothLimits(string kind) => ToSolidWorks(kind) is (int)swTolType_e.swTolBILAT
        or (int)swTolType_e.swTolLIMIT;

    public static string? Named(string solidWorksType)
    {
        // Null when the text names no swTolType_e member as SwEnumNames reads it.
        if (SwEnumNames.ValueOf<swTolType_e>(solidWorksType) is not { } type) return null;
        // The first kind in All whose SolidWorks value equals the parsed type wins, so the order
        // of All decides the result if two kinds ever share a value; a type with no kind here
        // yields null.
        return All.FirstOrDefault(kind => ToSolidWorks(kind) == type);
    }
}
