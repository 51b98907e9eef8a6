using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
namespace Vellafen.FeatureEngine.Operations.DraftCreate;
/// <summary>
/// Reads back what SolidWorks actually did when it inserted a draft, via
/// <c>IFeature::GetDefinition() as IDraftFeatureData2</c> — <c>Type</c> and <c>Angle</c>.
/// </summary>
public static class DraftFeatureReadback
{
    /// <summary>
    /// Null when <paramref name="feature"/> is not a draft, or SolidWorks would not say.
    /// </summary>
    public static DraftReadback? TryRead(IFeature? feature)
    {
        // Every failure path returns null rather than throwing, so a failed read-back never fails
        // the draft that was already created.
        if (feature is null)
        {
            return null;
        }
        object? definition;
        try
        {
            definition = feature.GetDefinition();
        }
        catch (Exception)
        {
            return null;
        }

        // A feature whose definition is some other feature-data type is not a draft, so null is
        // returned.
        if (definition is not IDraftFeatureData2 data)
        {
            return null;
        }

        // Reading Type and Angle goes through the COM interface and can throw on its own,
        // separately from GetDefinition.
        try
        {
            return new DraftReadback(MapType(data.Type), NameOf(data.Type), data.Angle);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 0 is a neutral-plane draft, 1 a parting-line draft. Anything else is null rather than a default.
    /// </summary>
    private static DraftType? MapType(int raw) => raw switch
    {
        0 => DraftType.NeutralPlane,
        1 => DraftType.PartingLine,
        _ => null,
    };

    /// <summary>
    /// Unlike MapType, this names every raw value, so an unmapped type such as 3 still shows up in
    /// the result detail instead of vanishing.
    /// </summary>
    private static string NameOf(int raw) => raw switch
    {
        0 => nameof(DraftType.NeutralPlane),
        1 => nameof(DraftType.PartingLine),
        3 => "swStepDraft",
        _ => $"Unknown({raw})",
    };
}
