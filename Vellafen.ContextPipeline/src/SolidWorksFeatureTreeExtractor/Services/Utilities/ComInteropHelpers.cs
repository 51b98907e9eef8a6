/*
 * Wraps late-bound COM calls made through reflection so that any exception turns into a neutral
 * result (null, an empty string or 0) instead of propagating, and translates numeric codes into
 * readable labels. The invoke helpers ask InvokeMember for a member by name and convert the result
 * to int, double, bool or Array, or return it as is. TryGetPersistentReferenceId encodes an
 * entity's persistent reference as Base64, and the TryResolvePersistentReference overloads decode
 * such a string and look the entity up again through the document extension. The name lookups are
 * plain switch tables with formatted fallbacks for unmapped codes.
 */
using System;
using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;

/// <summary>
/// Shared helper methods for COM interop operations.
/// </summary>
public static partial class ComInteropHelpers
{
    /// <summary>
    /// Binds with both InvokeMethod and GetProperty so the same name works whether the COM member
    /// is exposed as a method or as a property. A null result and any failure (missing member, COM
    /// error, failed conversion) both give null. Convert.ToInt32 rounds, so a returned 2.6 becomes
    /// 3.
    /// </summary>
    public static int? SafeInvokeInt(this object comObj, string memberName)
    {
        try
        {
            var value = comObj.GetType().InvokeMember(
                memberName,
                System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetProperty,
                null,
                comObj,
                Array.Empty<object>());

            if (value == null) return null;
            return Convert.ToInt32(value);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Passes args to the member positionally, with the same null-on-null and null-on-failure rules
    /// as the parameterless overload.
    /// </summary>
    public static int? SafeInvokeInt(this object comObj, string memberName, params object[] args)
    {
        try
        {
            var value = comObj.GetType().InvokeMember(
                memberName,
                System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetProperty,
                null,
                comObj,
                args);

            if (value == null) return null;
            return Convert.ToInt32(value);
        }
        catch
        {
            return null;
        }
    }

    public static double? SafeInvokeDouble(this object comObj, string memberName)
    {
        try
        {
            var value = comObj.GetType().InvokeMember(
                memberName,
                System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetProperty,
                null,
                comObj,
                Array.Empty<object>());

            if (value == null) return null;
            return Convert.ToDouble(value);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the raw result without conversion, so a member that yields nothing and a failed call
    /// are indistinguishable to the caller.
    /// </summary>
    public static object? SafeInvokeObject(this object comObj, string memberName)
    {
        try
        {
            return comObj.GetType().InvokeMember(
                memberName,
                System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetProperty,
                null,
                comObj,
                Array.Empty<object>());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Same as the parameterless overload, but forwards parameters positionally to the member.
    /// </summary>
    public static object? SafeInvokeObject(this object comObj, string memberName, params object[] parameters)
    {
        try
        {
            return comObj.GetType().InvokeMember(
                memberName,
                System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetProperty,
                null,
                comObj,
                parameters);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tries an ordinary reflected property first, then falls back to late binding; any exception
    /// in either path gives null.
    /// </summary>
    public static double? SafeGetPropertyDouble(object comObj, string propertyName)
    {
        try
        {
            var t = comObj.GetType();
            // Looks only for a public instance property; a null here means the runtime type does
            // not declare it, which sends control to the late-bound call below.
            var p = ReflectionCache.GetProperty(t, propertyName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            if (p != null)
            {
                var v1 = p.GetValue(comObj);
                // A null property value is not final: it falls through to the late-bound read,
                // whose result decides.
                if (v1 != null) return Convert.ToDouble(v1);
            }

            // Covers wrappers whose runtime type exposes no matching property, where only
            // IDispatch-style binding can reach the member.
            var value = t.InvokeMember(
                propertyName,
                System.Reflection.BindingFlags.GetProperty,
                null,
                comObj,
                Array.Empty<object>());

            if (value == null) return null;
            return Convert.ToDouble(value);
        }
        catch
        {
            return null;
        }
    }

    public static Array? SafeGetPropertyArray(object comObj, string propertyName)
    {
        try
        {
            var value = comObj.GetType().InvokeMember(
                propertyName,
                System.Reflection.BindingFlags.GetProperty,
                null,
                comObj,
                Array.Empty<object>());

            // A non-array result gives null rather than throwing, so callers only need a null
            // check.
            return value as Array;
        }
        catch
        {
            return null;
        }
    }

    public static void SafeSetProperty(object comObj, string propertyName, object value) =>
        TrySetProperty(comObj, propertyName, value);

    /// <summary>
    /// Convert.ToBoolean maps any nonzero number to true and parses "True"/"False" strings; other
    /// values throw and yield null.
    /// </summary>
    public static bool? SafeInvokeBool(this object comObj, string memberName)
    {
        try
        {
            var value = comObj.GetType().InvokeMember(
                memberName,
                System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetProperty,
                null,
                comObj,
                Array.Empty<object>());

            if (value == null) return null;
            return Convert.ToBoolean(value);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Safely gets the Text property from a TreeControlItem, handling COM exceptions.
    /// </summary>
    public static string SafeGetText(TreeControlItem item)
    {
        try
        {
            // A null Text and a COM failure both come back as an empty string.
            return item.Text ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Safely gets the first child of a TreeControlItem, handling COM exceptions.
    /// </summary>
    public static TreeControlItem? SafeGetFirstChild(TreeControlItem item)
    {
        try
        {
            // Together with SafeGetNext this lets a caller walk a tree (first child, then next
            // siblings) and stop at the first null, whether the end was reached or a call failed.
            return item.GetFirstChild();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Safely gets the next sibling of a TreeControlItem, handling COM exceptions.
    /// </summary>
    public static TreeControlItem? SafeGetNext(TreeControlItem item)
    {
        try
        {
            return item.GetNext();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Gets the SolidWorks document type for the specified COM model document wrapper.
    /// </summary>
    public static int GetSwDocumentType(object comObject)
    {
        try
        {
            // The member named "GetType" is reached only through late binding; calling GetType()
            // directly would return the .NET runtime type instead of the document's type code.
            // Failure yields 0.
            var value = comObject.GetType().InvokeMember(
                "GetType",
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                comObject,
                Array.Empty<object>());

            return Convert.ToInt32(value);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Best-effort attempt to determine whether a feature is suppressed for the active configuration.
    /// Returns null if the API is not available or the feature is not a valid feature object.
    /// </summary>
    public static bool? TryFeatureIsSuppressedThisConfiguration(IFeature? feature)
    {
        // A null feature short-circuits before any reflection.
        if (feature == null)
            return null;

        try
        {
            // IsSuppressed2(nConfigOption, vConfigName)
            // For our purposes, we only care about the active configuration.
            var value = ((object)feature).GetType().InvokeMember(
                "IsSuppressed2",
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                feature,
                new object?[] { (int)swInConfigurationOpts_e.swThisConfiguration, null });

            // The flag may arrive as a typed bool array or as an object array; an empty array or
            // any other shape gives null.
            if (value is bool[] arr && arr.Length > 0)
                return arr[0];

            if (value is object[] arrObj && arrObj.Length > 0)
                return Convert.ToBoolean(arrObj[0]);

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Encodes the entity's persistent reference as Base64 so it can be kept as a string and later
    /// handed to TryResolvePersistentReference. Any failure gives null.
    /// </summary>
    public static string? TryGetPersistentReferenceId(IModelDoc2 modelDoc, object? obj)
    {
        try
        {
            var extension = modelDoc.Extension;
            if (extension == null)
                return null;

            // IModelDocExtension.GetPersistReference3 (COM)
            // Signature (COM): object GetPersistReference3(object entity)
            var value = ((object)extension).GetType().InvokeMember(
                "GetPersistReference3",
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                extension,
                new object?[] { obj });

            // An empty byte array yields null rather than an empty Base64 string.
            if (value is byte[] bytes && bytes.Length > 0)
                return Convert.ToBase64String(bytes);

            if (value is object[] arrObj && arrObj.Length > 0)
            {
                // Some COM wrappers return an object array for byte arrays.
                var arr = new byte[arrObj.Length];
                // Convert.ToByte throws for values outside 0–255; the catch below then turns the
                // whole lookup into null.
                for (int i = 0; i < arrObj.Length; i++)
                    arr[i] = Convert.ToByte(arrObj[i]);
                return arr.Length > 0 ? Convert.ToBase64String(arr) : null;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The same lookup, with <paramref name="error"/> saying why the pid could not even be looked up
    /// (blank, not Base64, no document extension); error stays null once the lookup itself ran.
    /// </summary>
    public static object? TryResolvePersistentReference(IModelDoc2 modelDoc, string? pidBase64, out int status, out string? error)
    {
        // Status is set to -1 before any check, so every early return reports -1 together with an
        // error message.
        status = -1;
        error = null;
        if (string.IsNullOrWhiteSpace(pidBase64))
        {
            error = "pid is empty.";
            return null;
        }
        try
        {
            // Decodes once purely to validate; the bytes are discarded and decoded again by the
            // overload called below.
            if (Convert.FromBase64String(pidBase64).Length == 0)
            {
                error = "pid decodes to nothing.";
                return null;
            }
        }
        catch (FormatException)
        {
            // A pid containing characters outside the Base64 alphabet, or with an invalid length,
            // lands here.
            error = $"pid '{pidBase64}' is not a persistent id (it is not Base64). Pass a pid exactly as a read tool returned it.";
            return null;
        }
        if (modelDoc.Extension == null)
        {
            error = "IModelDocExtension is null.";
            return null;
        }
        // Once all pre-checks pass, error stays null, and status and the result come solely from
        // the quiet overload.
        return TryResolvePersistentReference(modelDoc, pidBase64, out status);
    }

    /// <summary>
    /// Quiet variant: every failure returns null with status -1 and no explanation.
    /// </summary>
    public static object? TryResolvePersistentReference(IModelDoc2 modelDoc, string? pidBase64, out int status)
    {
        status = -1;

        if (string.IsNullOrWhiteSpace(pidBase64))
            return null;

        try
        {
            var bytes = Convert.FromBase64String(pidBase64);
            if (bytes == null || bytes.Length == 0)
                return null;

            var extension = modelDoc.Extension;
            if (extension == null)
                return null;

            // IModelDocExtension.GetObjectByPersistReference3 (COM)
            // Signature (COM): object GetObjectByPersistReference3(object pid, out int status)
            var mi = ((object)extension).GetType().GetMethod(
                "GetObjectByPersistReference3",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                null,
                new[] { typeof(byte[]), typeof(int).MakeByRefType() },
                null);

            if (mi == null)
                return null;

            // The second slot holds the out parameter's placeholder; MethodInfo.Invoke writes the
            // out value back into this same array, which is why the array is kept in a variable.
            var args = new object?[] { bytes, 0 };
            var result = mi.Invoke(extension, args);
            // Reads the out status written back by Invoke; a null there becomes -1.
            status = (int)(args[1] ?? -1);
            return result;
        }
        catch
        {
            // Status is reset here so that a failure thrown from Invoke still reports -1.
            status = -1;
            return null;
        }
    }

    public static string GetConstraintTypeName(int type)
    {
        try
        {
            // Casting an int to an enum never throws, even for undefined values; those simply miss
            // every arm and reach the fallback table.
            var enumValue = (swConstraintType_e)type;
            return enumValue switch
            {
                swConstraintType_e.swConstraintType_COINCIDENT => "Coincident",
                swConstraintType_e.swConstraintType_HORIZONTAL => "Horizontal",
                swConstraintType_e.swConstraintType_VERTICAL => "Vertical",
                swConstraintType_e.swConstraintType_PARALLEL => "Parallel",
                swConstraintType_e.swConstraintType_PERPENDICULAR => "Perpendicular",
                swConstraintType_e.swConstraintType_TANGENT => "Tangent",
                swConstraintType_e.swConstraintType_COLINEAR => "Collinear",
                swConstraintType_e.swConstraintType_CONCENTRIC => "Concentric",
                swConstraintType_e.swConstraintType_SYMMETRIC => "Symmetric",
                swConstraintType_e.swConstraintType_SAMELENGTH => "Same Length",
                swConstraintType_e.swConstraintType_MERGEPOINTS => "Merge Points",
                _ => GetConstraintTypeNameFallback(type)
            };
        }
        catch
        {
            // Only codes not matched above reach the fallback, so a code listed in both tables
            // gets the label from the enum arms.
            return GetConstraintTypeNameFallback(type);
        }
    }

    private static string GetConstraintTypeNameFallback(int type)
    {
        // Maps raw codes directly, for example 42 gives "Merge Points"; anything past the table,
        // such as 86, gives "Unknown(86)".
        return type switch
        {
            0 => "InvalidCType",
            1 => "Distance",
            2 => "Angle",
            3 => "Radius",
            4 => "Horizontal",
            5 => "Vertical",
            6 => "Tangent",
            7 => "Parallel",
            8 => "Perpendicular",
            9 => "Coincident",
            10 => "Concentric",
            11 => "Symmetric",
            12 => "At Middle",
            13 => "At Intersection",
            14 => "Same Length",
            15 => "Diameter",
            16 => "Offset Edge",
            17 => "Fixed",
            18 => "Arc Angle 90",
            19 => "Arc Angle 180",
            20 => "Arc Angle 270",
            21 => "Arc Angle Top",
            22 => "Arc Angle Bottom",
            23 => "Arc Angle Left",
            24 => "Arc Angle Right",
            25 => "Horizontal Points",
            26 => "Vertical Points",
            27 => "Collinear",
            28 => "Coradial",
            29 => "Snap Grid",
            30 => "Snap Length",
            31 => "Snap Angle",
            32 => "Use Edge",
            33 => "Ellipse Angle 90",
            34 => "Ellipse Angle 180",
            35 => "Ellipse Angle 270",
            36 => "Ellipse Angle Top",
            37 => "Ellipse Angle Bottom",
            38 => "Ellipse Angle Left",
            39 => "Ellipse Angle Right",
            40 => "At Pierce",
            41 => "Double Distance",
            42 => "Merge Points",
            43 => "Angle 3P",
            44 => "Arc Length",
            45 => "Normal",
            46 => "Normal Points",
            47 => "Sketch Offset",
            48 => "Along X",
            49 => "Along Y",
            50 => "Along Z",
            51 => "Along X Points",
            52 => "Along Y Points",
            53 => "Along Z Points",
            54 => "Parallel YZ",
            55 => "Parallel ZX",
            56 => "Intersection",
            57 => "Patterned",
            58 => "ISO by Point",
            59 => "Same Iso Param",
            60 => "Fit Spline",
            61 => "Equal Curvature",
            62 => "Equal Tangent",
            63 => "Tangent Face",
            64 => "Along X 3D",
            65 => "Along Y 3D",
            66 => "Along X Points 3D",
            67 => "Along Y Points 3D",
            68 => "Traction",
            69 => "Belt Traction",
            70 => "Block Fixed Lock",
            71 => "Block Normal Lock",
            72 => "Block Rotate Lock",
            73 => "Fake Slot Constraint",
            74 => "Fixed Slot",
            75 => "Same Slots",
            76 => "Linear Pattern Count",
            77 => "Circular Pattern Count",
            78 => "Radial Offset",
            79 => "Planar Offset",
            80 => "Equal Curvature 3D Align",
            81 => "Flange Face Distance",
            82 => "Conic Rho",
            83 => "C3 Touch",
            84 => "Double Angle",
            85 => "Same Curve Length",
            _ => $"Unknown({type})"
        };
    }

    public static string GetConstraintStatusName(int status)
    {
        // Only 0 to 3 have names; 4 gives "Unknown(4)".
        return status switch
        {
            0 => "FullyDefined",
            1 => "UnderDefined",
            2 => "OverDefined",
            3 => "CannotSolve",
            _ => $"Unknown({status})"
        };
    }

    public static string GetEndConditionName(int endCondition)
    {
        // Arm order does not matter in a switch expression; unlisted codes such as 2 give
        // "Unknown(2)".
        return endCondition switch
        {
            0 => "Blind",
            1 => "ThroughAll",
            3 => "UpToVertex",
            4 => "UpToSurface",
            7 => "UpToBody",
            5 => "OffsetFromSurface",
            6 => "MidPlane",
            11 => "UpToNext",
            _ => $"Unknown({endCondition})"
        };
    }

    public static string SelectTypeToName(int selectType)
    {
        // Unmapped codes use a "SelectType_" prefix rather than the "Unknown(...)" form, so 6
        // gives "SelectType_6".
        return selectType switch
        {
            2 => "Face",
            1 => "Edge",
            3 => "Vertex",
            10 => "SketchSegment",
            11 => "SketchPoint",
            4 => "Plane",
            5 => "Axis",
            _ => $"SelectType_{selectType}"
        };
    }

    public static string SketchSegmentTypeToName(int segmentType)
    {
        // Codes 0 to 4 are named; 7 gives "SegmentType_7".
        return segmentType switch
        {
            0 => "Line",
            1 => "Arc",
            2 => "Ellipse",
            3 => "Spline",
            4 => "Text",
            _ => $"SegmentType_{segmentType}"
        };
    }

    public static string MateTypeToName(int mateType)
    {
        // Codes 4 and anything above 6 are unmapped and give "MateType_" plus the number, such as
        // "MateType_4".
        return mateType switch
        {
            0 => "Coincident",
            1 => "Concentric",
            3 => "Parallel",
            2 => "Perpendicular",
            5 => "Distance",
            6 => "Angle",
            _ => $"MateType_{mateType}"
        };
    }
}
