/*
 * Reads enum constant values from a copy of the SolidWorks 2020 interop embedded in this assembly,
 * by parsing its metadata rather than loading it. Of caches one name-to-value table per enum type.
 * Read finds the resource named after the enum's own assembly, requires exactly one matching type,
 * and keeps only literal fields, each of which must be an Int32.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// constant tables read from the SolidWorks 2020 interop embedded in this assembly, names to values,
/// by enum type. <see cref="Of"/> reads each enum once.
/// </summary>
internal static class SolidWorks2020Constants
{
    /// <summary>
    /// the constants the embedded SolidWorks 2020 interop declares for <typeparamref name="TEnum"/>'s
    /// enum, by name.
    /// </summary>
    public static IReadOnlyDictionary<string, int> Of<TEnum>() where TEnum : struct, Enum =>
        ByEnum.GetOrAdd(typeof(TEnum), Read);

    private static IReadOnlyDictionary<string, int> Read(Type enumType)
    {
        var assembly = typeof(SolidWorks2020Constants).Assembly;
        // The resource name is the simple name of the enum's assembly plus .dll, so an enum from
        // assembly X is looked up as X.dll.
        var resource = enumType.Assembly.GetName().Name + AssemblyExtension;
        using var stream = assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException($"{assembly.GetName().Name} does not embed {resource} from the SolidWorks 2020 interop.");
        // Both the stream and the reader stay open until Read returns, which is after ToDictionary
        // has built the table.
        using var image = new PEReader(stream);
        var metadata = image.GetMetadataReader();

        var declarations = metadata.TypeDefinitions
            .Select(metadata.GetTypeDefinition)
            .Where(type => metadata.GetString(type.Namespace) == enumType.Namespace
                && metadata.GetString(type.Name) == enumType.Name)
            .ToList();
        // Zero matches and several matches both throw, so a missing or ambiguous type never yields
        // an empty table.
        if (declarations.Count != 1)
            throw new InvalidOperationException(
                $"The SolidWorks 2020 interop defines {enumType.FullName} {declarations.Count} times.");

        var declaration = declarations[0];
        // An enum's instance value__ field is not a literal, so it is dropped. A duplicate name
        // would make ToDictionary throw.
        return declaration.GetFields()
            .Select(metadata.GetFieldDefinition)
            .Where(field => field.Attributes.HasFlag(FieldAttributes.Literal))
            .ToDictionary(field => metadata.GetString(field.Name), field => Value(metadata, field, enumType), StringComparer.Ordinal);
    }

    /// <summary>the Int32 value the interop declares for the constant</summary>
    private static int Value(MetadataReader metadata, FieldDefinition field, Type enumType)
    {
        var constant = metadata.GetConstant(field.GetDefaultValue());
        if (constant.TypeCode != ConstantTypeCode.Int32)
            throw new InvalidOperationException(
                $"{enumType.FullName}.{metadata.GetString(field.Name)} is a {constant.TypeCode}, not an Int32.");
        // The constant blob holds the raw bytes of the value, which are read as a little-endian
        // Int32.
        return metadata.GetBlobReader(constant.Value).ReadInt32();
    }

    /// <summary>
    /// Under contention GetOrAdd may run Read more than once for a type, but it keeps only one
    /// result.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, IReadOnlyDictionary<string, int>> ByEnum = new();
    private const string AssemblyExtension = ".dll";
}
