using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.ComponentMove;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.Shared;
using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using static Vellafen.FeatureEngine.Context.ComponentPlacement;

namespace Vellafen.FeatureEngine.Operations.InsertComponent;

/// <summary>
/// <para>
/// Places new instances of an existing part or sub-assembly into the active assembly,
/// one per requested point. Optionally, every instance is turned by the same three
/// angles, so a part can go in at the position and orientation it is to have before
/// it gets its mates.
/// </para>
/// <para>
/// Every instance is written onto its point and read back. A part that does not land
/// where it was asked for is a failure, not a result.
/// </para>
/// <para>
/// The file path may be given as a full absolute path, or as just a filename/partial path —
/// in which case the assembly's search directories are tried in turn. A name that is not
/// found on disk may still be the title of a document open in this session.
/// </para>
/// </summary>
public sealed class InsertComponentExecutor : FeatureOperatorBase<InsertComponentSpec>
{
    protected override GeometricEffect ExpectedEffect => GeometricEffect.AddsMaterial;

    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, InsertComponentSpec spec)
    {
        if (doc is null)
            return PreconditionResult.Fail(
                "No SolidWorks document is currently open.",
                "");

        if (!DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresAssembly("insert_component") +
                " The active document is not an assembly.",
                "Open or activate an Assembly file (.sldasm), then retry.");

        if (string.IsNullOrWhiteSpace(spec.FilePath))
            return PreconditionResult.Fail(
                "insert_component requires a non-empty 'filePath'.",
                "Provide filePath='C:\\\\parts\\\\bracket.sldprt' or a bare filename like 'bracket.sldprt'.");

        return PreconditionResult.Ok();
    }

    /// <summary>
    /// Refuses a spec without a file path or without any placement point, before
    /// anything is inserted.
    /// </summary>
    protected override IOperationResult? ValidateSpec(InsertComponentSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.FilePath))
            return OperationResult.ValidationFailed(
                FeatureEngineErrors.MustBeNonEmpty("filePath"));

        if (spec.Placements.Count < 1)
            return OperationResult.ValidationFailed(
                "insert_component needs at least one placement point.");

        return null;
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, InsertComponentSpec spec)
    {
        var failure = ResolveSource(doc, spec.FilePath, out var source);
        if (failure is not null) return failure;

        var resolvedPath = source.Path;

        // The document is loaded into the session before the insert. Its result is
        // deliberately not checked: the insert below can still succeed from disk.
        var swApp = SwApplicationContext.Current;
        // Without an application context the preload is skipped, and the insert still runs.
        // WriteRequestedPosition later refuses the run if the context is still missing.
        if (swApp is not null)
            _ = AssemblyComponentResolver.OpenDocument(swApp, resolvedPath);

        // Metres, never millimetres: AddComponent5 takes its coordinates in metres.
        var requestedMeters = new List<Vec3>(spec.Placements.Count);
        foreach (var point in spec.Placements)
            requestedMeters.Add(point.InMeters());

        var (instances, insertFailure) = InsertInstances(doc, resolvedPath, requestedMeters);

        // Only a run with zero instances fails here. A run that inserted some but not all of its
        // points goes on and is reported as a warning in Inserted.
        if (instances.Count == 0)
        {
            // The reason is left empty when no insert refused. That happens only if no placement
            // ran, which ValidateSpec already rules out.
            var reason = insertFailure is null ? "" : $" Reason: {insertFailure}";
            return OperationResult.SilentFailure(
                "insert_component: AddComponent5 failed to insert any instance of " +
                $"'{Path.GetFileName(resolvedPath)}'.{reason}");
        }

        // All three angles are passed as one vector and applied the same way to every instance.
        var placement = PlaceAndVerify(doc, instances, new Vec3(spec.RotateXRad, spec.RotateYRad, spec.RotateZRad));
        if (placement.Failure is not null)
            return OperationResult.SilentFailure($"insert_component: {placement.Failure}");

        return Inserted(spec, instances, placement, insertFailure, source);
    }

    /// <summary>
    /// Inserts one instance per requested point, in request order.
    ///
    /// <para>
    /// Each point gets its own <c>AddComponent5</c> call, so a failure names its index
    /// ("instance 7 of 11") instead of "something failed". The first point that throws or
    /// returns <see langword="null"/> ends the run; the instances inserted before it stay
    /// in the model and are returned together with the failure.
    /// </para>
    /// </summary>
    /// <returns>
    /// The instances actually inserted — partial is possible, and reported — and
    /// the failure when one point insert refused.
    /// </returns>
    private (List<InsertedInstance> Instances, string? Failure) InsertInstances(
        IModelDoc2 doc, string resolvedPath, IReadOnlyList<Vec3> requestedMeters)
    {
        var assemblyDoc = (IAssemblyDoc)doc;
        var inserted    = new List<InsertedInstance>(requestedMeters.Count);

        for (var i = 0; i < requestedMeters.Count; i++)
        {
            var point = requestedMeters[i];

            IComponent2? comp;
            try
            {
                comp = (IComponent2?)assemblyDoc.AddComponent5(
                    resolvedPath,
                    (int)swAddComponentConfigOptions_e.swAddComponentConfigOptions_CurrentSelectedConfig,
                    "",
                    false, "", point.X, point.Y, point.Z);
            }
            catch (Exception ex)
            {
                // This returns the instances inserted so far, not an empty list. The caller treats
                // a non-empty list as a partial success and reports the failure as a warning.
                return (inserted, $"AddComponent5 threw on instance {i + 1}: {ex.Message}");
            }

            if (comp is null)
            {
                // A null can come from SolidWorks resolving the name to an open document of
                // the same file name in another folder; the note then says which one.
                var sameNameSibling = SameNameDifferentFile.Find(SwApplicationContext.Current, resolvedPath);
                var reason =
                    $"AddComponent5 returned null for instance {i + 1} of " +
                    $"'{Path.GetFileName(resolvedPath)}'. " +
                    (sameNameSibling is not null
                        ? SameNameDifferentFile.Note(sameNameSibling, resolvedPath)
                        : "The part was pre-loaded and the assembly is saved, so the remaining " +
                        "causes are: the file is locked by another session, it uses a " +
                        "configuration not present on this machine, or it is structurally " +
                        "incompatible with this assembly.");
                return (inserted, reason);
            }

            // The component's NAME is not the file name: it carries the tree position,
            // and that is the name other tools look the component up by.
            var name = InstanceName(comp, resolvedPath);
            inserted.Add(new InsertedInstance(comp, name, point));

            // A later insert failing leaves THIS instance in the model — so the restore
            // point deletes the part that was added, by name.
            RegisterRestorePoint(
                $"delete the instance '{name}' this insert added",
                () => TryDeleteComponent(doc, name));
        }

        return (inserted, null);
    }

    /// <summary>Error-shaped placement result: nothing measured, the failure says why.</summary>
    private static PlacementOutcome Refused(string failure) => new(NoMeasurements, [], failure);

    /// <summary>
    /// Place every freshly inserted instance, THEN read each one back.
    ///
    /// <para>
    /// An instance that <c>AddComponent5</c> already put on its point is left alone unless a
    /// rotation was asked for; every other instance has its transform written by
    /// <see cref="WriteRequestedPosition"/>. The transform each instance had before that
    /// write is kept as the baseline the rotation readback is measured from.
    /// </para>
    /// </summary>
    /// <returns>
    /// The read-back measurements, plus any parts whose position could not be read. A part that
    /// does not land within tolerance of what was asked for is a failure, not a result.
    /// </returns>
    private static PlacementOutcome PlaceAndVerify(
        IModelDoc2 doc, IReadOnlyList<InsertedInstance> instances, Vec3 requestedRotationRad)
    {
        // A zero on every axis means no rotation, and then the readback records positions only.
        var willRotate = requestedRotationRad.X != 0.0 || requestedRotationRad.Y != 0.0 || requestedRotationRad.Z != 0.0;

        var baselines = new Dictionary<string, double[]>(StringComparer.Ordinal);
        var needsMove = new List<InsertedInstance>();
        foreach (var instance in instances)
        {
            // This transform is read before anything is written, so it serves as the fixed
            // baseline for the later rotation readback. Reading it after the move would measure
            // the rotation against itself.
            var before = ComponentTransform.TryGetTransformArray(instance.Component);
            if (before is not null) baselines[instance.Name] = before;

            // Without a rotation, an instance whose transform already sits on its point is left
            // untouched. An instance with no readable transform is always rewritten, because its
            // position cannot be checked beforehand.
            if (willRotate || before is null || !InsertComponentPlacement.IsAt(before, instance.RequestedMeters))
                needsMove.Add(instance);
        }

        if (needsMove.Count > 0)
        {
            var moveFailure = WriteRequestedPosition(doc, needsMove, requestedRotationRad);
            if (moveFailure is not null) return Refused(moveFailure);
        }

        var measurements = new List<BatchItemMeasurement>(instances.Count * 3);
        var unverified = new List<string>();

        foreach (var instance in instances)
        {
            var requestedMeters = instance.RequestedMeters;

            var landed = ComponentTransform.TryGetTransformArray(instance.Component);
            // A missing transform after the move does not fail the run. It is reported as a
            // warning and is left out of the measurements.
            if (landed is null)
            {
                // No transform array means no truth about where the part landed.
                // Never fill a position in from the request: report it as unverified.
                unverified.Add(InsertComponentPlacement.UnverifiedPositionWarning(instance.Name, requestedMeters));
                continue;
            }

            // The first instance outside tolerance refuses the whole run, even if earlier
            // instances were measured. Instances that are already inserted stay in the model, and
            // their restore points undo them.
            var failure = InsertComponentPlacement.PlacementFailure(instance.Name, landed, requestedMeters);
            if (failure is not null) return Refused(failure);

            var translation = InsertComponentPlacement.TranslationOf(landed);
            measurements.Add(AxisMeasurement(instance.Name, "X", translation.X, requestedMeters.X));
            measurements.Add(AxisMeasurement(instance.Name, "Y", translation.Y, requestedMeters.Y));
            measurements.Add(AxisMeasurement(instance.Name, "Z", translation.Z, requestedMeters.Z));

            // The rotation row is added only for instances that had a baseline. An instance with
            // no starting transform gets only its three axis rows, since there is nothing to
            // measure the turn from.
            if (willRotate && baselines.TryGetValue(instance.Name, out var before))
            {
                // The angle actually turned from the baseline, against the angle the request
                // would turn it by from the same baseline.
                var requested = ComponentRotateTransform.Rotated(before, requestedRotationRad);

                measurements.Add(new BatchItemMeasurement(
                    $"{instance.Name} rotation",
                    null,
                    UnitConvert.RadiansToDegrees(ComponentRotateTransform.RotationAngleRad(before, landed)),
                    UnitConvert.RadiansToDegrees(ComponentRotateTransform.RotationAngleRad(before, requested)),
                    Verified: true));
            }
        }

        return new PlacementOutcome(measurements, unverified, Failure: null);
    }

    /// <summary>
    /// Writes the requested position onto freshly inserted instances through
    /// <c>Component2.Transform2</c>, then rebuilds so the transforms can be read back.
    /// Returns the failure, or null.
    ///
    /// <para>
    /// When a rotation was asked for, it is applied to the transform the instance already
    /// has; the translation is then set to the requested point.
    /// </para>
    /// </summary>
    private static string? WriteRequestedPosition(
        IModelDoc2 doc, IReadOnlyList<InsertedInstance> instances, Vec3 requestedRotationRad)
    {
        var swApp = SwApplicationContext.Current;
        if (swApp is null)
            return "there is no active SolidWorks application context, so the requested position could not be written to the inserted instance and the insert cannot be trusted to sit where it was asked for.";

        try
        {
            var math = (IMathUtility)swApp.GetMathUtility();
            foreach (var instance in instances)
            {
                // The current matrix when one can be read, else identity.
                var landed = ComponentTransform.TryGetTransformArray(instance.Component)
                    ?? InsertComponentPlacement.Identity();
                // With all three angles at zero, the current matrix is reused as is, and only its
                // translation is replaced. Otherwise the rotation is applied to that matrix, so it
                // is relative to how the part landed, not to identity.
                var window = requestedRotationRad.X == 0.0 && requestedRotationRad.Y == 0.0 && requestedRotationRad.Z == 0.0
                    ? landed
                    : ComponentRotateTransform.Rotated(landed, requestedRotationRad);
                // The translation is set after the rotation, so turning the part never moves it
                // off the requested point.
                var wanted = InsertComponentPlacement.AtTranslation(window, instance.RequestedMeters);

                var transform = ComponentTransform.CreateTransform(math, wanted);
                if (transform is null)
                    return $"IMathUtility.CreateTransform returned null while placing '{instance.Name}'.";

                // Any exception from this setter or from CreateTransform ends the loop. The catch
                // below turns it into a failure, and instances later in the list are left where
                // AddComponent5 put them.
                instance.Component.Transform2 = (MathTransform)transform;
            }

            // The rebuild comes after every transform has been written, so there is one rebuild
            // per run rather than one per instance. The readback in PlaceAndVerify depends on it.
            RebuildDeferral.RebuildForReadBack(doc);
            return null;
        }
        catch (Exception ex)
        {
            return $"writing the requested position onto the inserted instances failed: {ex.Message}.";
        }
    }

    /// <summary>
    /// One axis of one instance's placement: both values in millimetres, and
    /// <see cref="BatchItemMeasurement.Verified"/> set only for a transform read off the part.
    /// </summary>
    private static BatchItemMeasurement AxisMeasurement(
        string instanceName, string axis, double landedMeters, double requestedMeters) =>
        new(
            $"{instanceName} {axis}",
            null,
            UnitConvert.MetersToMm(landedMeters),
            UnitConvert.MetersToMm(requestedMeters),
            Verified: true);

    /// <summary>
    /// Success result for a run that inserted, placed and verified.
    ///
    /// <para>
    /// Warns about every part whose position could not be read back, every document that was
    /// newly saved to back the insert, instances that failed to insert, and requested points
    /// that coincide — rather than filling any of them in from the request.
    /// </para>
    /// </summary>
    private static OperationResult Inserted(
        InsertComponentSpec spec,
        IReadOnlyList<InsertedInstance> instances,
        PlacementOutcome placement,
        string? insertFailure,
        ComponentSource source)
    {
        var warnings = new List<string>(placement.UnverifiedPositions);
        // Both the assembly and the part may have been saved to disk just to make this insert
        // possible. Each save that happened is reported, never hidden.
        foreach (var document in new[] { source.Assembly, source.Part })
            if (document.NewlySavedNote is { } note) warnings.Add(note);

        // This uses the count requested, not the count inserted, so a partial run shows up here
        // even though it succeeded overall.
        if (instances.Count < spec.Placements.Count)
            warnings.Add(string.Concat(
                $"Only {instances.Count} of {spec.Placements.Count} requested instances were inserted successfully",
                insertFailure is null ? "." : $": {insertFailure}"));

        // Only the points that were actually inserted are checked for coincidence. Two requests at
        // the same point, where one failed to insert, produce no warning.
        var requestedPoints = RequestedPoints(instances);
        if (InsertComponentPlacement.CoincidenceWarning(requestedPoints) is { } doubling)
            warnings.Add(doubling);

        // The first inserted instance names the result. There is always one, because an empty list
        // returned a failure earlier.
        var displayName = instances[0].Name;
        var pluralNote = instances.Count > 1 ? $" × {instances.Count} instances" : "";
        var verifiedNote = placement.UnverifiedPositions.Count == 0
            ? ", confirmed by reading the component transform back"
            : "";

        return new OperationResult
        {
            Success          = true,
            FeatureName      = displayName,
            FeatureCountDelta = instances.Count,
            Warnings         = warnings,
            UserFacingMessage =
                $"Component **{displayName}**{pluralNote} inserted{InsertComponentPlacement.WhereNote(requestedPoints)}{verifiedNote}. " +
                "It is FLOATING — an inserted component carries no constraint at all. " +
                "Ground the base component with fix_component and hold this one against it with add_mate " +
                "before the assembly is finished.",
            // Every measurement that did not land within tolerance refused the call above, so what travels here is only
            // what landed — and YES is only ever confirmed by a measured value, never claimed.
            MutationReceipt = BatchReadbackEvidence.Merge("insert_component", true,
                BatchReadbackEvidence.For("insert_component", "", "position",
                        placement.Measurements, "mm")
                    .Append(BatchReadbackEvidence.Count("insert_component", "",
                        "instances", spec.Placements.Count, instances.Count))
                    .ToList()),
        }.WithDetail("placements", PlacementRows(instances));
    }

    /// <summary>
    /// The points requested for the instances that were actually inserted, in request order.
    /// A requested coordinate that failed to insert must not be reported as occupied.
    /// </summary>
    private static IReadOnlyList<Vec3> RequestedPoints(
        IReadOnlyList<InsertedInstance> instances)
    {
        var points = new List<Vec3>(instances.Count);
        foreach (var instance in instances)
            points.Add(instance.RequestedMeters);
        return points;
    }

    /// <summary>
    /// One placement row per inserted instance, read off the component, with the
    /// instance's name added.
    /// </summary>
    private static IReadOnlyList<Dictionary<string, object?>> PlacementRows(
        IReadOnlyList<InsertedInstance> instances)
    {
        var rows = new List<Dictionary<string, object?>>(instances.Count);
        foreach (var instance in instances)
        {
            var row = ComponentPlacement.Row(instance.Component);
            row["name"] = instance.Name;
            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// The instance's own component name (tree position included for nested instances),
    /// falling back to the file stem only when the component reports no name — a null
    /// name would otherwise propagate into the report text.
    /// </summary>
    private static string InstanceName(IComponent2 comp, string resolvedPath)
    {
        // Name2 may be null or empty. Both cases fall back to the file stem, so the report always
        // has a name, for example "bracket" for "bracket.sldprt".
        var name = comp.Name2 ?? "";
        return name.Length > 0 ? name : Path.GetFileNameWithoutExtension(resolvedPath);
    }

    /// <summary>
    /// Undoes an insert by deleting the named instance — the restore-point action.
    /// </summary>
    private static bool TryDeleteComponent(IModelDoc2 doc, string componentName)
    {
        var result = new Operations.ComponentDelete.ComponentDeleteExecutor()
            .Execute(doc, new Operations.ComponentDelete.ComponentDeleteSpec
            {
                ComponentPath = componentName,
            });
        return result.Success;
    }

    /// <summary>How an insert's source document stands on disk.</summary>
    private readonly record struct ComponentSource(
        string Path,
        DocumentBacking Assembly,
        DocumentBacking Part);

    /// <summary>
    /// Resolves the file to insert, and makes sure the documents on both sides of
    /// it are backed by a file before the insert runs.
    ///
    /// <para>
    /// A file found on disk backs the assembly in that file's folder. A name that is not
    /// on disk but is the title of a document open in this session is inserted from that
    /// document, once both it and the assembly are backed by a file — unless it is the
    /// assembly itself.
    /// </para>
    /// </summary>
    /// <returns>The refusal, or null when <paramref name="source"/> was resolved.</returns>
    private static IOperationResult? ResolveSource(IModelDoc2 doc, string filePath, out ComponentSource source)
    {
        source = default;

        string resolvedPath;
        try
        {
            resolvedPath = ResolveFilePath(doc, filePath);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(
                $"File path resolution failed: {ex.Message}",
                durationMs: 0);
        }

        // Only a file that exists on disk takes this path. A relative name that no search
        // directory held falls through to the lookup of open documents below.
        if (File.Exists(resolvedPath))
        {
            // The component's folder is its directory: backing the assembly there is
            // where the two are together.
            var asmBacking = DocumentFileBacking.Ensure(
                doc, Path.GetDirectoryName(resolvedPath), "insert_component",
                ProtectedPathStance.FailClosed);
            if (!asmBacking.Ok)
                return Refused(asmBacking);

            source = new ComponentSource(
                resolvedPath, asmBacking, DocumentBacking.Existing(resolvedPath));
            return null;
        }

        // A document this session already has open has a path whether or not the file
        // ever reached this machine.
        var swApp = SwApplicationContext.Current;
        if (UnsavedDocumentInSession.Named(swApp, filePath) is { } open)
        {
            // A title that matches the active assembly is refused. Otherwise the assembly would be
            // inserted into itself.
            if (ReferenceEquals(open, doc))
                return OperationResult.PreconditionFailed(
                    $"insert_component: '{filePath}' is the assembly being inserted into.",
                    "Name the part or sub-assembly to place, not the active assembly.");

            // A bare title has no folder of its own. Null here lets the backing fall back to the
            // assembly's own directory for the part.
            var directory = Path.IsPathRooted(filePath)
                ? Path.GetDirectoryName(filePath)
                : null;
            // The assembly is backed before the open document, so that the directory of the
            // assembly can be used for the part when no folder was given.
            var assemblyBacked = DocumentFileBacking.Ensure(
                doc, directory, "insert_component",
                ProtectedPathStance.FailClosed);
            if (!assemblyBacked.Ok)
                return Refused(assemblyBacked);

            var resolved = DocumentFileBacking.Ensure(
                open, directory ?? DocumentFileBacking.DirectoryOf(doc), "insert_component",
                ProtectedPathStance.FailClosed);
            if (!resolved.Ok)
                return Refused(resolved);

            // The path comes from the backing result, not from the name that was asked for. An
            // unsaved document only gets a real path once it has been saved.
            source = new ComponentSource(resolved.Path, assemblyBacked, resolved);
            return null;
        }

        // This is reached only when the name is neither a file on disk nor an open document. The
        // hint lists the titles that are open, when there are any.
        return OperationResult.PreconditionFailed(
            $"Component file not found: '{resolvedPath}'. " +
            $"{UnsavedDocumentInSession.Note(UnsavedDocumentInSession.Titles(swApp)) ?? "Verify the path and that the file is accessible from this machine."}",
            @"Provide a full absolute path (e.g. 'C:\\parts\\bracket.sldprt'), a filename relative to the assembly directory, or the title of an open document.");
    }

    /// <summary>The refusal an unresolvable backing produces, phrased for this call.</summary>
    private static IOperationResult Refused(DocumentBacking backing) =>
        OperationResult.PreconditionFailed(backing.Failure ?? string.Empty, backing.Resolution ?? string.Empty);

    /// <summary>
    /// Resolves a file path to an absolute path.
    /// Absolute paths are returned unchanged. Relative paths and bare filenames are tried
    /// against the assembly's search directories in turn; when none of them holds the file,
    /// the path is returned as given.
    /// </summary>
    private static string ResolveFilePath(IModelDoc2 doc, string filePath)
    {
        if (Path.IsPathRooted(filePath))
            return filePath;

        foreach (var directory in Operations.Shared.DocumentFileBacking.SearchDirectories(doc))
        {
            var candidate = Path.Combine(directory, filePath);
            if (File.Exists(candidate))
                return candidate;
        }

        // The path is returned unchanged so that ResolveSource can still match it against the
        // titles of open documents.
        return filePath;
    }

    /// <summary>
    /// One successfully inserted instance: the live component plus enough identity to
    /// re-find it when a later instance in the same run fails.
    /// </summary>
    /// <param name="RequestedMeters">
    /// The point as it was asked for, CONVERTED to metres once at the top of the executor by
    /// <see cref="InsertComponentPoint.InMeters"/>. Stored here so both the verify pass and the
    /// placement read it back as-is instead of converting again in each place.
    /// </param>
    private readonly record struct InsertedInstance(
        IComponent2 Component,
        string Name,
        Vec3 RequestedMeters);

    /// <summary>What the placement pass measured after moving every instance.</summary>
    private readonly record struct PlacementOutcome(
        IReadOnlyList<BatchItemMeasurement> Measurements,
        IReadOnlyList<string> UnverifiedPositions,
        string? Failure);

    private const int ConfigOptionCurrentSelected = (int)swAddComponentConfigOptions_e.swAddComponentConfigOptions_CurrentSelectedConfig;
    private const int AxesPerPosition = 3;
    private static readonly IReadOnlyList<BatchItemMeasurement> NoMeasurements = [];
}
