using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Reads the referenced model's scalar readings: the active configuration, the three overall
/// dimensions, mass and volume, beside the file name and the configuration names.
///
/// <para>Every read goes through one <see cref="ReadLedger"/> per document. What could not be read
/// is held as the target's diagnostics rather than as silence: a zero that cannot be told apart
/// from a measured zero is exactly the failure this tool exists to remove.</para>
/// </summary>
public static class ReplicaTargetReader
{
    /// <summary>The three axes <c>ModelBoundingBox</c> reads — X, Y, Z.</summary>
    private const int ExtentAxes = 3;

    /// <summary>The names the per-read faults are keyed and reported under.</summary>
    private const string ConfigurationSubject = "active configuration";

    private const string MassSubject = "mass and volume";
    private const string ExtentSubject = "extent";

    /// <summary>What each fault reports as the surface it came through.</summary>
    private const string ConfigurationSource = "IConfigurationManager.ActiveConfiguration";

    private const string MassSource = "IMassProperty2";
    private const string ExtentSource = "ModelBoundingBox";
    private const string NoBox = "neither the solid bodies nor the document box could be read";

    /// <summary>
    /// Reads the model with nothing selected, inside one selection snapshot, so the selection the
    /// document had is put back; a fault of the snapshot joins the read's diagnostics.
    /// </summary>
    public static ReplicaTarget Read(IModelDoc2 doc, string modelPath)
    {
        // Only doc is checked. A null modelPath gives a null file name from Path.GetFileName.
        ArgumentNullException.ThrowIfNull(doc);

        var selectionFaults = new List<string>();
        // The measure runs inside the snapshot, so clearing the selection for the mass read never
        // outlives this call.
        var target = MarkedSelectionSnapshot.Around(doc,
            () => MeasureWithNothingSelected(doc, modelPath),
            fault => selectionFaults.Add(fault.ToString()));

        // A snapshot that could not say what it held is reported in the same list as a read that
        // returned nothing.
        return selectionFaults.Count == 0
            ? target
            : target with { Diagnostics = target.Diagnostics.Concat(selectionFaults).ToList() };
    }

    /// <summary>The measurement proper, with nothing selected.</summary>
    private static ReplicaTarget MeasureWithNothingSelected(IModelDoc2 doc, string modelPath)
    {
        // Clear the selection before reading, so the mass read measures the model and not what
        // happens to be selected.
        doc.ClearSelection2(true);

        // Each Note records a gap under its subject, and Gaps() turns them into the diagnostics,
        // so an unread value is never a silent zero.
        var diagnostics = new ReadLedger();

        var configuration = diagnostics.Note(ConfigurationSubject,
            ComRead.Attempt(ConfigurationSource, () => doc.ConfigurationManager?.ActiveConfiguration?.Name));
        // The mass and the volume come from the one read, hidden bodies included.
        var massAndVolume = diagnostics.Note(MassSubject, MassAndVolume(doc))
            .OrNull();
        var extent = diagnostics.Note(ExtentSubject, Extent(doc));
        var fileName = Path.GetFileName(modelPath);
        // Configuration names are not noted in the ledger, so a failed read gives an empty list
        // with no diagnostic.
        var configurations = Configurations(doc);

        return new ReplicaTarget(fileName, configurations, ModelMeasure.Of(
            configuration.Value,
            massAndVolume?.Item1,
            massAndVolume?.Item2,
            extent.Value))
        {
            Diagnostics = diagnostics.Gaps().ToList(),
        };
    }

    /// <summary>
    /// Mass and volume of the model as it is rebuilt right now.
    ///
    /// <para>A model whose mass cannot be computed — no material assigned, no solid body — is
    /// reported as unread rather than taking the rest of the read down with it.</para>
    /// </summary>
    private static ComRead<(double Mass, double Volume)> MassAndVolume(IModelDoc2 doc)
    {
        var properties = MassPropertyReader.CreateIncludingHidden(doc.Extension, out var reasons);
        if (properties == null)
        {
            // The reasons from the reader are preferred, and the generic explanation is used only
            // when it gave none.
            return ComRead<(double, double)>.Unread(MassSource,
                reasons ?? "CreateMassProperty returned null — the document has no solid body, or no material is assigned.");
        }

        return ComRead.Attempt(MassSource, () => (properties.Mass, properties.Volume));
    }

    /// <summary>
    /// Overall (envelope) dimensions, in mm.
    ///
    /// <para><c>ModelBoundingBox</c> is in metres.</para>
    /// </summary>
    private static ComRead<double[]> Extent(IModelDoc2 doc)
    {
        var box = ModelBoundingBox.TryReadMetres(doc);
        if (box is null)
        {
            return ComRead<double[]>.Unread(ExtentSource, NoBox);
        }

        return ComRead<double[]>.Measured(
            Enumerable.Range(0, ExtentAxes).Select(axis => UnitConvert.MetersToMm(Math.Abs(box[axis + ExtentAxes] - box[axis]))).ToArray(),
            ExtentSource);
    }

    /// <summary>The names in a model's configuration list, blank ones left out.</summary>
    private static IReadOnlyList<string> Configurations(IModelDoc2 doc)
    {
        return ComRead.Attempt("GetConfigurationNames",
                () => doc.GetConfigurationNames() as string[])
            .Value
            ?.Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList() ?? [];
    }
}
