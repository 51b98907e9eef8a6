/*
 * Splits a multi-body part into single-body part files: it selects one solid body at a time,
 * writes it with SaveToFile3, and closes the document SolidWorks opens for the written file. The
 * preconditions accept only a part and a non-blank folder that passes the path sandbox check. The
 * executor then resolves either all solid bodies or the requested ones and handles each body
 * independently. A protected path, an existing file, a target already open, a failed selection or
 * an empty output file records a failure and moves on to the next body. Saved paths, failures,
 * warnings and one file readback per name feed the result and its mutation receipt, and the run is
 * an error only when no file was written.
 */
using System;
using System.IO;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.SaveExport;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.Shared;

namespace Vellafen.FeatureEngine.Operations.SaveBodies;

/// <summary>
/// Saves each solid body of a multi-body part to its own single-body part
/// file. The body is selected and <c>IPartDoc.SaveToFile3</c> writes it;
/// the document SolidWorks opens for the written file is closed again
/// afterwards.
/// </summary>
public sealed class SaveBodiesExecutor : FeatureOperatorBase<SaveBodiesSpec>
{
    // The receipt's phrase for "the file is really there".
    private const string Written = "written, non-empty";

    private const string PartExtension = ".sldprt";

    /// <summary>
    /// HandednessNote matches these words as case-insensitive substrings of the file stem, so
    /// "LeftArm" matches, and so does any stem that merely contains one of these words.
    /// </summary>
    private static readonly string[] HandNames = { "left", "right", "port", "starboard" };

    /// <summary>
    /// A document that is not a part fails first. A blank directory fails next. The folder is then
    /// judged by asking the sandbox about a probe file inside it, relative to the active part's
    /// folder, which is null for an unsaved part.
    /// </summary>
    protected override PreconditionResult CheckPreconditions(
        IModelDoc2 doc, SaveBodiesSpec spec)
    {
        if (doc is not IPartDoc)
        {
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresPart("save_bodies_to_parts"),
                "Activate the multi-body part first with activate_document.");
        }

        if (string.IsNullOrWhiteSpace(spec.Directory))
        {
            return PreconditionResult.Fail(
                "save_bodies_to_parts: 'directory' is required.",
                "Pass an absolute folder the signed-in user owns, e.g. a new subfolder beside the part.");
        }

        // The intended folder is checked once here, with a probe file name.
        var decision = SaveExportPathSandbox.Evaluate(
            Path.Combine(spec.Directory, "probe.sldprt"),
            DirectoryOfActiveDocument(doc),
            true, null, null, ProtectedPathStance.FailClosed);
        if (!decision.IsAllowed)
        {
            return PreconditionResult.Fail(decision.Message, decision.Resolution);
        }

        return PreconditionResult.Ok();
    }

    // This operator never writes the model, so a rebuild would be pure waste.
    protected override IOperationResult RebuildAndCheckErrors(
        IModelDoc2 doc, IOperationResult current,
        System.Collections.Generic.IReadOnlyList<RebuildDiagnostic> errorBaseline,
        DangledDependentBaseline dependencyBaseline)
        => current;

    protected override IOperationResult ExecuteCore(
        IModelDoc2 doc, SaveBodiesSpec spec)
    {
        // The cast is repeated here because partDoc is needed for GetBodies2 and SaveToFile3.
        if (doc is not IPartDoc partDoc)
        {
            return OperationResult.Error("save_bodies_to_parts: the active document is not a part.");
        }

        // selected holds the (name, body) pairs to save; unknownNames receives each requested name
        // that matched no solid body.
        var selected = ResolveBodies(partDoc, spec, out var unknownNames);
        // With nothing to save, the message distinguishes requested names that all missed from a
        // part that has no solid bodies at all.
        if (selected.Count == 0)
        {
            return OperationResult.PreconditionFailed(
                unknownNames.Count > 0
                    ? "save_bodies_to_parts: no solid body matched " + string.Join(", ", unknownNames) + "."
                    : "save_bodies_to_parts: the part has no solid bodies to save.",
                "Call list_bodies and pass names exactly as reported, or omit bodyNames to save all of them.");
        }

        // This creates any missing folders along the path and does nothing when the folder already
        // exists.
        Directory.CreateDirectory(spec.Directory);

        // This is a using declaration, so it is disposed only when ExecuteCore returns, after
        // every body has been saved and closed.
        using var frontDoc = FrontDocument.Keep(SwApplicationContext.Current);

        var saved = new System.Collections.Generic.List<string>();
        var failures = new System.Collections.Generic.List<string>();
        var warnings = new System.Collections.Generic.List<string>();

        // One readback per requested name, including the unknown ones, so the receipt accounts for
        // every name the caller passed.
        var files = new System.Collections.Generic.List<ValueReadback>();
        foreach (var unknown in unknownNames)
        {
            warnings.Add($"No solid body is named '{unknown}' — it was not saved.");
            files.Add(new ValueReadback(unknown, null, "no such body", Written, true));
        }

        foreach (var (bodyName, body) in selected)
        {
            // The stem comes from partNames when mapped. For example, prefix "Dog" and body
            // "Leg/1" give "Dog-Leg-1.sldprt".
            var stem = FileStemFor(bodyName, spec);
            var target = Path.Combine(spec.Directory, FileNameFor(stem, spec.FilePrefix));

            // A passive handedness note: it never vetoes a save.
            var handednessNote = HandednessNote(stem, body);
            if (handednessNote != null)
            {
                warnings.Add(handednessNote);
            }

            // The prior state is captured before any write, as "absent" or "existed (N bytes)", so
            // each readback shows what the save replaced.
            var before = ExistingFile(target);
            // Every skip path below calls Failed and then continues. Failed records a failure line
            // plus a readback that carries the prior state and the reason.
            void Failed(string reason)
            {
                failures.Add(bodyName + ": " + reason);
                files.Add(new ValueReadback(Path.GetFileName(target), before, reason, Written, true));
            }

            var refusal = ProtectedPathGuard.RefusalForPath(target, ProtectedPathStance.FailClosed);
            if (refusal != null)
            {
                Failed(refusal + " Ask an organisation administrator to approve the change, or work on a document outside the protected paths.");
                continue;
            }

            // An existing file is kept unless Overwrite is set.
            if (File.Exists(target) && !spec.Overwrite)
            {
                Failed($"'{target}' already exists (pass overwrite=true only when the user asked to replace it)");
                continue;
            }

            if (IsOpen(target))
            {
                Failed($"'{target}' is open in SolidWorks, and replacing it would close it and lose what is not saved there — close it first, or name this part differently");
                continue;
            }

            // An exception from any step becomes a failure for this body only. The finally block
            // clears the selection even on the continue paths inside the try.
            try
            {
                // Selection is cleared first, and Select2 is called with append false, so only
                // this body is selected when SaveToFile3 runs.
                doc.ClearSelection2(true);

                if (!body.Select2(false, null))
                {
                    Failed("the body could not be selected");
                    continue;
                }

                var saved0 = partDoc.SaveToFile3(
                    target, 1, 0, false, string.Empty,
                    out int swError, out int swWarnings);

                // Never trust SaveToFile3's boolean alone: the file must
                // exist and be non-empty.
                long fileBytes = -1;
                // fileBytes stays -1 when the file is missing or its length cannot be read, so
                // both cases count as a failed save below.
                try { if (File.Exists(target)) fileBytes = new FileInfo(target).Length; } catch { }

                if (!saved0 || fileBytes <= 0)
                {
                    // The message carries swError even when saved0 was true and only the size
                    // check failed.
                    Failed($"SaveToFile3 reported error code {swError}");
                    continue;
                }

                saved.Add(target);
                files.Add(new ValueReadback(Path.GetFileName(target), before, Written, Written, true));

                // The written file is left open in SolidWorks; close it.
                CloseDerivedDocument(target, warnings);
            }
            catch (Exception ex)
            {
                Failed(ex.Message);
            }
            finally
            {
                doc.ClearSelection2(true);
            }
        }

        // If no body saved, the result is an error listing every failure. If some saved, the
        // failures become one warning, for example "1 of 3 bodies did not save: ...".
        if (saved.Count == 0)
        {
            return OperationResult.Error(
                "save_bodies_to_parts saved no files. " + string.Join("; ", failures));
        }

        if (failures.Count > 0)
        {
            warnings.Add(
                $"{failures.Count} of {selected.Count} bodies did not save: {string.Join("; ", failures)}");
        }

        // Picks singular or plural: a count of 1 gives "body", any other count gives "bodies".
        var message =
            $"Saved {saved.Count} solid bod{(saved.Count == 1 ? "y" : "ies")} as separate part files in " +
            $"'{spec.Directory}'. " + SaveBodiesContracts.SaveBodiesToParts.AfterSuccess;

        // The with expression overrides the message and the receipt on whichever Ok variant was
        // chosen; OkWithWarnings is used only when at least one warning exists.
        var result = OperationResult.From((warnings.Count > 0
                ? OperationResult.OkWithWarnings(null, warnings)
                : OperationResult.Ok(null))
            with
        {
            UserFacingMessage = message,
            MutationReceipt = ValueReadbackEvidence.Receipt("save_bodies_to_parts", "file on disk", files),
        });

        return result
            .WithDetail("savedPaths", saved)
            .WithDetail("savedCount", saved.Count)
            .WithDetail("failedBodies", failures);
    }

    /// <summary>
    /// Never throws: a read error is folded into the returned description.
    /// </summary>
    private static string ExistingFile(string path)
    {
        try { return File.Exists(path) ? $"existed ({new FileInfo(path).Length} bytes)" : "absent"; }
        catch (Exception e) { return "unreadable (" + e.Message + ")"; }
    }

    // --- body selection ---

    /// Returns (name, body) pairs for bodies to save. Matching is
    /// case-insensitive.
    private static System.Collections.Generic.List<(string Name, IBody2 Body)> ResolveBodies(
        IPartDoc partDoc, SaveBodiesSpec spec, out System.Collections.Generic.List<string> unknownNames)
    {
        // Entries from GetBodies2 that are not IBody2 are skipped. A body with no readable name
        // gets "Body" plus its 1-based index in the returned array, so an unnamed third entry
        // becomes "Body3".
        unknownNames = new System.Collections.Generic.List<string>();
        var all = new System.Collections.Generic.List<(string Name, IBody2 Body)>();
        if (partDoc.GetBodies2((int)swBodyType_e.swSolidBody, false) is object[] objects)
        {
            for (int i = 0; i < objects.Length; i++)
            {
                if (objects[i] is not IBody2 body)
                {
                    continue;
                }

                string name;
                try { name = body.Name ?? $"Body{i + 1}"; }
                catch { name = $"Body{i + 1}"; }
                all.Add((name, body));
            }
        }

        // No requested names means every solid body is saved.
        if (spec.BodyNames.Count == 0)
        {
            return all;
        }

        var requested = new System.Collections.Generic.List<(string Name, IBody2 Body)>();
        foreach (var wanted in spec.BodyNames)
        {
            // Each requested name is looked up separately. When no body matches, FirstOrDefault
            // returns the default tuple with a null Body, which is what the check below detects.
            var match = all.FirstOrDefault(b =>
                string.Equals(b.Name, wanted, System.StringComparison.OrdinalIgnoreCase));
            if (match.Body != null)
            {
                requested.Add(match);
            }
            else
            {
                unknownNames.Add(wanted);
            }
        }

        return requested;
    }

    /// <summary>
    /// Non-null when the stem contains a hand-name and the body's centre is
    /// off X = 0. A centred body, a name with no side in it, or an unreadable
    /// bounding box returns null.
    /// </summary>
    private static string HandednessNote(string stem, IBody2 body)
    {
        if (!HandNames.Any(hand => stem.IndexOf(hand, System.StringComparison.OrdinalIgnoreCase) >= 0))
        {
            return null;
        }

        double centreX;
        try
        {
            // GetBodyBox gives min X, Y, Z then max X, Y, Z in metres. For example, X from 0.010
            // to 0.050 gives a centre of 30 mm, reported as "X 30.00 mm".
            var box = body.GetBodyBox() as double[];
            if (box == null || box.Length < 6)
            {
                return null;
            }
            centreX = UnitConvert.MetersToMm((box[0] + box[3]) / 2.0);
        }
        catch (Exception)
        {
            return null;
        }

        // A centre within 1e-6 mm of X = 0 counts as centred, and no note is given.
        if (System.Math.Abs(centreX) < 1e-6)
        {
            return null;
        }

        return $"'{stem}' is a hand-name and this body sits at X {centreX:F2} mm. " +
            "SolidWorks has no idea which way the object faces, so it cannot check the name: " +
            "LEFT and RIGHT are the operator's, taken looking along the direction the object points. " +
            "Confirm the side against the geometry before the name reaches a BOM — a mirrored pair " +
            "is the easiest thing in CAD to label backwards.";
    }

    /// The file stem for a body — the mapped name when partNames pins one,
    /// the body name otherwise (also when the mapping is whitespace).
    internal static string FileStemFor(string bodyName, SaveBodiesSpec spec)
    {
        // For example, partNames {"Body1": " Arm "} gives the stem "Arm"; a whitespace-only
        // mapping falls back to "Body1".
        if (!spec.PartNames.TryGetValue(bodyName, out var pinned) ||
            string.IsNullOrWhiteSpace(pinned))
        {
            return bodyName;
        }

        return pinned.Trim();
    }

    /// <summary>
    /// Always false when there is no current SolidWorks application context.
    /// </summary>
    private static bool IsOpen(string path)
    {
        var swApp = SwApplicationContext.Current;
        return swApp != null && OpenDocument.At(swApp, path) != null;
    }

    /// <summary>
    /// A failure to close is only a warning, because the file is already written and counted as
    /// saved.
    /// </summary>
    private static void CloseDerivedDocument(string savedPath, System.Collections.Generic.ICollection<string> warnings)
    {
        var swApp = SwApplicationContext.Current;
        if (swApp == null)
        {
            return;
        }

        try
        {
            var opened = OpenDocument.At(swApp, savedPath);
            if (opened != null)
            {
                OpenDocument.Close(swApp, opened);
            }
        }
        catch (Exception ex)
        {
            warnings.Add(
                $"'{Path.GetFileName(savedPath)}' was written but stayed open in SolidWorks " +
                $"({ex.Message}). It holds a lock and counts against the open-document budget — " +
                "close it before the next save.");
        }
    }

    /// <summary>
    /// A file name for a body: characters that are invalid in file names
    /// become '-', and the optional prefix is joined with a '-'.
    /// </summary>
    internal static string FileNameFor(string bodyName, string prefix)
    {
        // Each invalid file-name character becomes '-'. A name that is empty after trimming
        // becomes "Body". The prefix is trimmed and cleaned the same way before ".sldprt" is
        // appended.
        var safe = new string(bodyName
            .Select(c => System.Array.IndexOf(System.IO.Path.GetInvalidFileNameChars(), c) >= 0 ? '-' : c)
            .ToArray()).Trim();
        if (safe.Length == 0)
        {
            safe = "Body";
        }

        return (string.IsNullOrWhiteSpace(prefix) ? safe : new string(prefix.Trim()
                .Select(c => System.Array.IndexOf(System.IO.Path.GetInvalidFileNameChars(), c) >= 0 ? '-' : c)
                .ToArray()) + "-" + safe)
            + PartExtension;
    }

    /// <summary>
    /// Null for an unsaved document, whose path is blank, or when reading the path throws.
    /// </summary>
    private static string DirectoryOfActiveDocument(IModelDoc2 doc)
    {
        try
        {
            var path = doc.GetPathName();
            return string.IsNullOrWhiteSpace(path) ? null : Path.GetDirectoryName(path);
        }
        catch
        {
            return null;
        }
    }
}
