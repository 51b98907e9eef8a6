using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.AddMate;

/// <summary>
/// What SolidWorks reports about one component once a mate batch has run: its constrained status and, when known,
/// its remaining degrees of freedom.
/// </summary>
public readonly record struct ComponentFreedom(string Component, swConstrainedStatus_e? Constraint, int? RemainingDof)
{
    /// <summary>The status could not be read.</summary>
    public bool ConstraintUnread => Constraint is null;

    /// <summary>The status says the component cannot be placed at all — the batch left contradictory mates in it.</summary>
    public bool CannotBeSolved => Constraint is swConstrainedStatus_e.swOverConstrained
        or swConstrainedStatus_e.swNoSolution;

    /// <summary>The status name without its &quot;sw&quot; prefix.</summary>
    public string ConstraintName => Constraint is { } value ? value.ToString().Replace("sw", "") : "of unreadable constraint status";

    /// <summary>One clause: component, status, and (when known) the degrees of freedom it still has.</summary>
    public string Describe() => RemainingDof is { } dof
        ? $"{Component} is now {ConstraintName} ({dof} degree(s) of freedom left)"
        : $"{Component} is now {ConstraintName}";
}

/// <summary>Reads a component's constraint status and remaining degrees of freedom, never throwing.</summary>
public static class ComponentFreedomReader
{
    /// <summary>
    /// Three rotation plus three translation flags — the flags returned by <c>IComponent2.GetRemainingDOFs</c>.
    /// </summary>
    private const int RotationAndTranslationSlots = 6;

    /// <summary>
    /// Reads one component: its <c>GetConstrainedStatus</c> and its remaining degrees of freedom via
    /// <c>GetRemainingDOFs</c>. A read that fails yields no value, with no exception.
    /// </summary>
    public static ComponentFreedom Read(IComponent2 component)
    {
        // The name is read first because the dictionary in ReadAll keys on it; without it the
        // other reads are not attempted.
        string name;
        try
        {
            name = component.Name2 ?? "";
        }
        catch (Exception)
        {
            // A default value has a null name, so ReadAll's empty-name check drops it rather than
            // keying on it.
            return default;
        }

        // Each read catches its own failure, so one call that throws still leaves the other value
        // in place.
        return new ComponentFreedom(name, ReadConstraint(component), ReadRemainingDof(component));
    }

    /// <summary>
    /// Reads <see cref="Read"/> for every component of the model, keyed by name with a case-insensitive
    /// comparer. Empty for a non-assembly document.
    /// </summary>
    public static IReadOnlyDictionary<string, ComponentFreedom> ReadAll(IModelDoc2 doc)
    {
        // Case-insensitive keys mean two names differing only in case share one entry, and the
        // later one wins.
        var byName = new Dictionary<string, ComponentFreedom>(StringComparer.OrdinalIgnoreCase);
        if (doc is not IAssemblyDoc assembly)
        {
            return byName;
        }

        object[]? subs;
        try
        {
            // The false argument asks for every component at any depth, not only top-level ones.
            subs = assembly.GetComponents(false) as object[];
        }
        catch (Exception)
        {
            return byName;
        }

        // A null result or a non-array cast gives an empty loop and an empty dictionary.
        foreach (var sub in subs ?? [])
        {
            if (sub is IComponent2 component)
            {
                var freedom = Read(component);
                if (!string.IsNullOrEmpty(freedom.Component))
                {
                    // Indexer assignment, not Add, so a repeated name overwrites instead of
                    // throwing.
                    byName[freedom.Component] = freedom;
                }
            }
        }

        return byName;
    }

    /// <summary>
    /// The constrained status, when the component reports one; <see langword="null"/> when the call fails.
    /// </summary>
    private static swConstrainedStatus_e? ReadConstraint(IComponent2 component)
    {
        try
        {
            // The raw integer is cast unchecked; a value outside the enum still passes through as
            // that number.
            return (swConstrainedStatus_e)component.GetConstrainedStatus();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The remaining degrees of freedom <c>GetRemainingDOFs</c> returns. Null when the call fails, returns a
    /// negative value, or any of its six flags is not one this reader decodes.
    /// </summary>
    private static int? ReadRemainingDof(IComponent2 component)
    {
        int returned;
        int rotationX, rotationY, rotationZ, translationX, translationY, translationZ;
        MathPoint? rotationPoint;
        MathPoint? translationPoint;
        MathVector? rotationVector;
        MathVector? translationVector;
        try
        {
            // Only the returned count is kept; the points and vectors are filled because the
            // signature requires them, and are never read.
            returned = component.GetRemainingDOFs(
                out rotationX, out rotationPoint, out rotationY, out rotationVector, out rotationZ,
                out translationPoint, out translationX, out translationVector, out translationY, out translationVector, out translationZ, out _);
        }
        catch (Exception)
        {
            return null;
        }

        // The count is trusted only when all six flags are known; one unknown flag, for example a
        // stray 7, gives null even if the count looks valid.
        var flags = new[] { rotationX, rotationY, rotationZ, translationX, translationY, translationZ };
        var decodedCount = 0;
        foreach (var flag in flags)
        {
            var dof = (swRemainingDofs_e)flag;
            if (dof is swRemainingDofs_e.swRemainingDofs_None or swRemainingDofs_e.swRemainingDofs_Count or swRemainingDofs_e.swRemainingDofs_Unlimited)
            {
                decodedCount++;
            }
        }

        // Six decoded flags and a count of zero or more are both required; a count of -1 with
        // valid flags still yields null.
        return decodedCount == RotationAndTranslationSlots && returned >= 0 ? returned : null;
    }
}
