using System.Text;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// One flagged feature as a transport row: its name, its type, the raw error code the
/// engine reported for it, and whether SolidWorks marked it as a warning.
/// </summary>
public readonly struct FeatureErrorInfo : System.IEquatable<FeatureErrorInfo>
{
    /// <summary>
    /// The parameter names are upper-case so Deconstruct and the property initialisers read like a
    /// positional record; Name and Type are not checked for null.
    /// </summary>
    public FeatureErrorInfo(string Name, string Type, int Code, bool IsWarning)
    {
        this.Name = Name;
        this.Type = Type;
        this.Code = Code;
        this.IsWarning = IsWarning;
    }

    /// <summary>Feature name in the tree ("Cut4", "ChamferAll").</summary>
    public string Name { get; init; }

    /// <summary>SolidWorks feature kind — the same vocabulary list_features speaks.</summary>
    public string Type { get; init; }

    /// <summary>The raw swFeatureError_e value.</summary>
    public int Code { get; init; }

    /// <summary>True for warning rows, false for error rows.</summary>
    public bool IsWarning { get; init; }

    /// <summary>
    /// Human name for <see cref="Code"/>, or an explicit "unrecognized" text when the
    /// SolidWorks enum has no name for the value.
    /// </summary>
    public string Meaning => FeatureErrorScan.Describe(Code);

    public override string ToString()
    {
        // Output reads "FeatureErrorInfo { Name = Cut4, Type = ..., Code = ..., IsWarning = False,
        // Meaning = ... }".
        StringBuilder builder = new StringBuilder();
        builder.Append("FeatureErrorInfo");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Name = ");
        // The cast to object lets a null name append nothing instead of failing.
        builder.Append((object?) Name);
        builder.Append(", Type = ");
        builder.Append((object?) Type);
        builder.Append(", Code = ");
        builder.Append(Code.ToString());
        builder.Append(", IsWarning = ");
        builder.Append(IsWarning.ToString());
        builder.Append(", Meaning = ");
        // Meaning is computed on each call, so it follows the SolidWorks enum rather than a stored
        // string.
        builder.Append((object?) Meaning);
        return true;
    }

    public static bool operator !=(FeatureErrorInfo left, FeatureErrorInfo right)
    {
        return !(left == right);
    }

    public static bool operator ==(FeatureErrorInfo left, FeatureErrorInfo right)
    {
        return left.Equals(right);
    }

    public override int GetHashCode()
    {
        // Meaning is left out of the hash because it is derived from Code; two rows equal on the
        // four stored fields hash alike.
        return ((((global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.Name) * -1521134295) + global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.Type)) * -1521134295) + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.Code)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this.IsWarning);
    }

    public override bool Equals(object? obj)
    {
        return obj is FeatureErrorInfo && Equals((FeatureErrorInfo)obj);
    }

    public bool Equals(FeatureErrorInfo other)
    {
        // Name and Type compare ordinally and case-sensitively, so "Cut4" and "cut4" are different
        // rows.
        return global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.Name, other.Name) && global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.Type, other.Type) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.Code, other.Code) && global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(this.IsWarning, other.IsWarning);
    }

    public void Deconstruct(out string Name, out string Type, out int Code, out bool IsWarning)
    {
        Name = this.Name;
        Type = this.Type;
        Code = this.Code;
        IsWarning = this.IsWarning;
    }
}
