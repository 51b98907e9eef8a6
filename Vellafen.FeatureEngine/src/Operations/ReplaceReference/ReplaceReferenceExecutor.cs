/*
 * Re-points one existing feature at a new reference: a sketch's plane, an Up To Surface / Offset
 * From Surface extrude's end face, or a fillet's edge list. CheckPreconditions and ValidateSpec
 * reject the wrong document state and malformed input without reading the feature. ExecuteCore
 * then finds the feature, lets its classification decide the reference kind, checks the supplied
 * fields against that kind, and hands off to one branch. Each branch resolves the target, refuses
 * a same-reference or own-product request, records a restore point where it can, writes, reads the
 * result back and compares it by identity. The read-back alone decides between success and
 * SILENT_FAILURE.
 */
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.ReplaceReference;

/// <summary>
/// Repoints one feature at a surviving reference — the repair for a feature that has
/// lost the geometry it was built on.
/// </summary>
/// <remarks>
/// The three families mirror the three things <c>reorder_feature</c> refuses to do:
/// a sketch re-held on a new plane, an Up To Surface / Offset From Surface extrude
/// re-terminated on a new end face (the consumer of <c>locate_face</c>'s face-pid seam),
/// and a constant-radius fillet re-pointed at a new edge list. Everything else is
/// refused rather than guessed, per the server's refuse-loudly stance.
/// </remarks>
public sealed class ReplaceReferenceExecutor : FeatureOperatorBase<ReplaceReferenceSpec>
{
    /// <summary>
    /// Prefixes every refusal message and tags the mutation receipt, so it must stay equal to the
    /// tool name in the contract.
    /// </summary>
    private const string ToolName = "replace_feature_reference";

    /// <inheritdoc/>
    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, ReplaceReferenceSpec spec)
    {
        // A null document skips every document check and returns Ok, which is what lets
        // CheckPreconditionsPublic run with no SolidWorks session.
        if (doc is not null)
        {
            // Only Part and Assembly documents are accepted, so a drawing is refused here, before
            // any feature lookup.
            if (!DocumentContext.IsPart(doc) && !DocumentContext.IsAssembly(doc))
            {
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPartOrAssembly(ToolName),
                    "Open or activate a Part or Assembly document, then retry.");
            }

            // An open sketch edit blocks the call. The branches below move sketches and modify
            // feature definitions, and those writes assume no sketch is being edited.
            var sketchOpen = DocumentContext.RequireNoActiveSketch(doc, ToolName);
            if (!sketchOpen.IsMet)
            {
                return sketchOpen;
            }

            // Checks that spec.ComponentPath makes sense for this document, for example that it is
            // only used in an assembly, before ExecuteCore tries to resolve it.
            var inComponent = DocumentContext.RequireComponentPathInAssembly(doc, ToolName, spec.ComponentPath, "the reference replacement");
            if (!inComponent.IsMet)
            {
                return inComponent;
            }
        }

        return PreconditionResult.Ok();
    }

    /// <inheritdoc/>
    protected override IOperationResult? ValidateSpec(ReplaceReferenceSpec spec)
    {
        // A blank or whitespace name is refused here, so FeatureLookup.ByName never sees an empty
        // name.
        if (string.IsNullOrWhiteSpace(spec.FeatureName))
        {
            return OperationResult.ValidationFailed(
                ToolName + ": featureName is required — the feature whose reference is being replaced.");
        }

        // Collects which replacement fields the caller filled in. An empty result means there is
        // nothing to write.
        var supplied = FeatureReferenceKinds.Supplied(spec);
        if (supplied.Count == 0)
        {
            return OperationResult.ValidationFailed(
                ToolName + ": no replacement reference was supplied. Pass planeName (a standard or named " +
                "reference plane) or facePid/faceSelector for a sketch plane or an extrude end face, or " +
                "edgePids/edgeSelector for fillet edges.");
        }

        // Only an edge replacement mixed with anything else is refused. For example, edgePids plus
        // facePid gives two entries including Edges and is refused, while planeName plus facePid
        // passes and is settled later in TryResolveSketchTarget, where planeName wins.
        if (supplied.Contains(ReferenceSource.Edges) && supplied.Count > 1)
        {
            return OperationResult.ValidationFailed(
                ToolName + ": edge and face/plane replacements were sent together " +
                "(" + string.Join(" + ", supplied.Select(FeatureReferenceKinds.FieldsFor)) + "). One call replaces " +
                "one reference; send the one the failing feature actually lost.");
        }

        // Null signals that the spec passed validation. Any non-null result is returned to the
        // caller as the answer.
        return null;
    }

    /// <summary>Preconditions without COM — tests reach the refusals here (same seam as <c>OpenSketchEditExecutor</c>).</summary>
    public PreconditionResult CheckPreconditionsPublic(ReplaceReferenceSpec spec)
        => CheckPreconditions(null, spec);

    /// <summary>Validation without COM — <c>featureName</c> and the replacement mix.</summary>
    public IOperationResult? ValidateSpecPublic(ReplaceReferenceSpec spec)
        => ValidateSpec(spec);

    /// <inheritdoc/>
    protected override IOperationResult ExecuteCore(IModelDoc2 doc, ReplaceReferenceSpec spec)
    {
        // By default the lookup and the writes run against the document the call arrived on.
        IModelDoc2 targetDoc = doc;
        IComponent2? component = null;
        // With a component path, the feature is looked up in the component's own document. The
        // end-face and fillet writes still also receive the top document and the component.
        if (!string.IsNullOrWhiteSpace(spec.ComponentPath))
        {
            var (c, pdoc, fail) = AssemblyComponentResolver.Resolve(doc, spec.ComponentPath);
            if (fail is not null)
            {
                return fail;
            }

            // The resolver returned no failure, so its document is taken as present.
            targetDoc = pdoc!;
            component = c;
        }

        // Lookup is by exact name in the target document, so an assembly call without
        // componentPath searches the assembly's tree and not a part's.
        var feature = FeatureLookup.ByName(targetDoc, spec.FeatureName);
        if (feature is null)
        {
            // A missing name is answered with the nearest matches drawn from every feature name in
            // the target document, so the caller can correct a typo.
            var names = FeatureNameSearch.AllNames(targetDoc);
            return OperationResult.PreconditionFailed(
                $"{ToolName}: '{spec.FeatureName}' is not in the FeatureManager design tree." +
                FeatureNameSuggestions.BuildSuggestionSentence(FeatureNameSuggestions.Nearest(spec.FeatureName, names, 3), names, 12),
                "Call list_features() for the exact name, then retry.");
        }

        // The feature's own type decides the reference kind. A null result means the feature is
        // none of the three families, and nothing is touched.
        var kind = FeatureReferenceClassifier.Classify(feature);
        if (kind is null)
        {
            return OperationResult.PreconditionFailed(
                $"{ToolName}: '{spec.FeatureName}' is a {FeatureReferenceClassifier.Describe(feature)}, and this " +
                "tool re-points only a sketch's plane, an Up To Surface / Offset From Surface extrude's end " +
                "face, and a constant-radius fillet's edges. Nothing was changed.",
                UnrepairableFamilyRecovery.For(FeatureReferenceClassifier.TypeNameOf(feature)));
        }

        // The optional reference field only confirms the classification and never overrides it.
        // For example, a fillet with reference='sketch_plane' is refused, not treated as a sketch.
        if (spec.Reference is { } asserted && asserted != kind.Value)
        {
            return OperationResult.PreconditionFailed(
                $"{ToolName}: reference='{FeatureReferenceKinds.TokenOf(asserted)}' does not match " +
                $"'{spec.FeatureName}', which carries a {FeatureReferenceKinds.TokenOf(kind.Value)} reference. " +
                "Nothing was changed.",
                "Retry with reference='" + FeatureReferenceKinds.TokenOf(kind.Value) + "', or omit reference and let the feature decide.");
        }

        // Supplied is recomputed against the real kind. A call that passed validation with only
        // planeName still fails here when the feature is a fillet.
        var supplied = FeatureReferenceKinds.Supplied(spec);
        var serviceable = supplied.Any(s => FeatureReferenceKinds.Serves(s, kind.Value));
        if (!serviceable)
        {
            return OperationResult.PreconditionFailed(
                $"{ToolName}: '{spec.FeatureName}' takes a {FeatureReferenceKinds.TokenOf(kind.Value)} " +
                $"replacement ({FeatureReferenceKinds.FieldsFor(kind.Value)}), and the call supplied only " +
                $"{string.Join(" + ", supplied.Select(FeatureReferenceKinds.FieldsFor))}. Nothing was changed.",
                "Retry with " + FeatureReferenceKinds.FieldsFor(kind.Value) + ".");
        }

        // Any kind other than the two named arms reaches the fillet branch.
        return kind.Value switch
        {
            FeatureReferenceKind.SketchPlane => ReplaceSketchPlane(targetDoc, feature, spec),
            FeatureReferenceKind.ExtrudeEndFace => ReplaceEndFace(targetDoc, doc, component, feature, spec),
            _ => ReplaceFilletEdges(targetDoc, doc, component, feature, spec),
        };
    }

    private IOperationResult ReplaceSketchPlane(IModelDoc2 targetDoc, IFeature feature, ReplaceReferenceSpec spec)
    {
        // The sketch object is kept so the same instance can be read before the move, after it,
        // and inside the restore closure.
        var sketch = feature.GetSpecificFeature2() as ISketch;
        var prior = SketchPlaneReference.Read(sketch);

        // Target resolution failures carry their own message, so they are returned as they are.
        if (!TryResolveSketchTarget(targetDoc, spec, out var target, out var targetLabel, out var failure))
        {
            return failure!;
        }

        // When the prior plane could not be read, as with a lost reference, this same-target check
        // is skipped and the move goes ahead.
        if (prior.Entity is not null && ReferenceIdentity.Same(prior.Entity, target!))
        {
            return OperationResult.PreconditionFailed(
                $"{ToolName}: '{spec.FeatureName}' already sits on {targetLabel}. Nothing was changed, and " +
                "re-sending this call cannot change it.",
                "Read the real cause with get_sketch_introspection / get_whats_wrong before repairing again.");
        }

        // The restore point must be taken BEFORE the write: this is the only way back if
        // the re-point lands but the verification read-back then disagrees with it.
        var priorEntity = prior.Entity;
        // Without a readable prior plane there is nothing to return to, so no restore point is
        // recorded.
        if (priorEntity is not null)
        {
            // The restore succeeds only if the move back is accepted and the sketch then reads
            // back on the prior entity, mirroring the forward check.
            RegisterRestorePoint(
                $"sketch '{spec.FeatureName}' back onto {prior.Label}",
                () => SketchPlaneReattachment.Move(targetDoc, spec.FeatureName, priorEntity) &&
                      ReferenceIdentity.Same(SketchPlaneReference.Read(sketch).Entity, priorEntity));
        }

        // A false return means SolidWorks refused the move, which is reported as ERROR and not as
        // a silent failure.
        if (!SketchPlaneReattachment.Move(targetDoc, spec.FeatureName, target!))
        {
            return OperationResult.Error(
                ToolName + ": SolidWorks refused to move '" + spec.FeatureName + "' onto " + targetLabel +
                " (ChangeSketchPlane returned false). The sketch is unchanged.");
        }

        // The read goes back to the same sketch after the move, so the result reflects the
        // committed plane and not the requested one.
        var now = SketchPlaneReference.Read(sketch);
        if (!ReferenceIdentity.Same(now.Entity, target!))
        {
            // SolidWorks accepted the call and the sketch does not read back on it — the
            // one outcome that must never surface as success.
            return new OperationResult
            {
                Success = false,
                ErrorType = "SILENT_FAILURE",
                FeatureName = spec.FeatureName,
                UserFacingMessage =
                    $"ChangeSketchPlane reported success but '{spec.FeatureName}' still reads back on {now.Label}, not {targetLabel}.",
                Resolution =
                    "Call get_sketch_introspection to read the sketch's current plane and report it. " +
                    "Do NOT retry with emit_solidworks_macro.",
                Errors = [$"'{spec.FeatureName}' reads back on {now.Label}."],
            };
        }

        // The prior label, the label read back, and the requested label all go into the receipt,
        // so the evidence shows the before and after the caller asked for.
        return Moved(spec.FeatureName, "sketch plane", prior.Label, now.Label, targetLabel,
            $"Sketch **{spec.FeatureName}** now sits on {targetLabel} (was {prior.Label}).");
    }

    /// <summary>
    /// Face targets resolve in the component's document, while the definition lease and the writes
    /// use the top document and the component.
    /// </summary>
    private IOperationResult ReplaceEndFace(
        IModelDoc2 targetDoc, IModelDoc2 topDoc, IComponent2? component, IFeature feature, ReplaceReferenceSpec spec)
    {
        // facePid and faceSelector are resolved together by the shared face resolver, which also
        // supplies a refusal when neither names a face.
        if (!FaceTargetResolver.TryResolve(
                targetDoc, spec.FacePid, spec.FaceSelector, ToolName, FaceTargetFields.Default,
                out var resolution, out var failure))
        {
            return failure!;
        }

        var face = resolution!.Face;
        var label = FaceLabel(resolution.FacePid, spec.FaceSelector);
        // Forward=true reads and writes direction 1, and false selects direction 2. The label only
        // feeds the messages.
        var labelSide = spec.Forward ? "direction 1" : "direction 2";

        // The definition is needed only to read the current end condition and face. A failed
        // acquire carries its own result.
        if (!FeatureDefinitionLease.TryAcquire(
                feature, ExtrudeDefinitionAccessor.Instance, topDoc, component, spec.FeatureName, out var lease, out var failure2))
        {
            return failure2!;
        }

        int endCondition;
        object? priorFace;
        // The lease is disposed before any write. Only the end condition and the prior face for
        // the chosen direction are copied out of it.
        using (lease)
        {
            var def = (IExtrudeFeatureData2)lease!.Definition;
            endCondition = ExtrudeEndFaceReattachment.ReadEndCondition(def, spec.Forward);
            priorFace = ExtrudeEndFaceReattachment.ReadFace(def, spec.Forward);
        }

        // Checked against what THIS direction holds, not against Type2: a blind second
        // direction reports blind, but retrofitting a blind extrude's terminating face is
        // a legal call that moves nothing and still fires a rebuild.
        if (!ExtrudeEndFaceReattachment.CarriesAFace(endCondition))
        {
            return OperationResult.PreconditionFailed(
                $"{ToolName}: '{spec.FeatureName}' ends {labelSide} with {SwEndCondition.Name(endCondition)}, which " +
                "holds no face to replace. Nothing was changed.",
                "Change the end condition first with edit_extrude(endCondition='up_to_surface'), then retry.");
        }

        // Refused BEFORE the read-back below: a same-face result is taken as "nothing needs
        // changing", but when the candidate is the feature's own product that inference is
        // wrong — the extrude may be pointing at those faces right now. SolidWorks answers an
        // own-body request by basing itself on an earlier product, so the re-point reads back
        // unchanged; treating that read-back as a no-op would hand the caller a repair that did
        // nothing and never say so.
        if (ReferenceOwnership.OwnedBy(face, feature))
        {
            return OperationResult.PreconditionFailed(
                ToolName + ": the face " + DescribeFaceSelection(spec) + " resolved to was created by '" + spec.FeatureName +
                "' itself, and an extrude cannot terminate on a face it produced. " +
                "Nothing was changed.",
                "Call locate_face or get_body_topology and pick a face whose owning feature is upstream of '" +
                spec.FeatureName + "', then pass its facePid.");
        }

        // A null prior face, meaning the face was lost, skips this check, so repairing a dangling
        // end face always proceeds to the write.
        if (priorFace is not null && ReferenceIdentity.Same(priorFace, face))
        {
            return OperationResult.PreconditionFailed(
                $"{ToolName}: '{spec.FeatureName}' already terminates {labelSide} on that face. Nothing was " +
                "changed, and re-sending this call cannot change it.",
                "Call locate_face to pick the face you meant, then retry.");
        }

        // As with sketches, only a readable prior face can be restored. The closure confirms the
        // restore by reading back the committed face.
        if (priorFace is not null)
        {
            var restoreTo = priorFace;
            RegisterRestorePoint(
                $"'{spec.FeatureName}' end face {labelSide} back to the face it held",
                () => ExtrudeEndFaceReattachment.Move(feature, topDoc, component, spec.Forward, restoreTo) &&
                      ReferenceIdentity.Same(
                          ExtrudeEndFaceReattachment.ReadCommittedFace(feature, topDoc, component, spec.Forward), restoreTo));
        }

        // A false return from the definition write is reported as ERROR with the extrude
        // unchanged.
        if (!ExtrudeEndFaceReattachment.Move(feature, topDoc, component, spec.Forward, face))
        {
            return OperationResult.Error(
                ToolName + ": SolidWorks refused the new end face for '" + spec.FeatureName +
                "' (ModifyDefinition returned false). The extrude is unchanged.");
        }

        // ReadCommittedFace reads what the feature holds after the write. This identity comparison
        // is the only evidence of success.
        var now = ExtrudeEndFaceReattachment.ReadCommittedFace(feature, topDoc, component, spec.Forward);
        if (!ReferenceIdentity.Same(now, face))
        {
            return new OperationResult
            {
                Success = false,
                ErrorType = "SILENT_FAILURE",
                FeatureName = spec.FeatureName,
                UserFacingMessage =
                    $"ModifyDefinition reported success but '{spec.FeatureName}' does not read back " +
                    $"terminating {labelSide} on the requested face.",
                Resolution =
                    "Call get_feature_details to read the end condition and report it. Do NOT retry with " +
                    "emit_solidworks_macro.",
                Errors = ["'" + spec.FeatureName + "' did not take the requested end face."],
            };
        }

        // Before is described in words, not as a face id, because a lost face has nothing to name.
        var before = priorFace is null ? "a lost face" : "its previous face";
        // After and expected are both the requested label, since the identity check above has
        // already proved they match.
        return Moved(spec.FeatureName, "end face", before, label, label,
            $"**{spec.FeatureName}** now ends {labelSide} on {label} " +
            $"({SwEndCondition.Name(endCondition)}).");
    }

    /// <summary>
    /// Edges resolve in the component's document. Reads and writes of the fillet's list take both
    /// documents and the component.
    /// </summary>
    private IOperationResult ReplaceFilletEdges(
        IModelDoc2 targetDoc, IModelDoc2 topDoc, IComponent2? component, IFeature feature, ReplaceReferenceSpec spec)
    {
        if (!EdgeTargetResolver.TryResolve(
                targetDoc, spec.EdgePids, spec.EdgeSelector, ToolName, EdgeTargetFields.Default,
                out var selection, out var failure))
        {
            return failure!;
        }

        // Edges and their persistent ids come from the same resolution and are expected to line up
        // one-to-one.
        var edges = selection!.Edges;
        var pids = selection.EdgePids;
        // The write takes persistent ids only. For example, a selector resolving 4 edges of which
        // 3 have ids is refused, rather than writing a shortened list.
        if (pids.Count != edges.Count)
        {
            return OperationResult.PreconditionFailed(
                $"{ToolName}: {DescribeSelection(spec)} resolved {edges.Count} edge(s) but only {pids.Count} of them " +
                "carry a persistent id, and the fillet's edge list can only be written from persistent ids. " +
                "Nothing was changed.",
                "Call get_body_topology or locate_edge for the edges you mean and pass their edgePids.");
        }

        // Refused BEFORE the read-back below: an edge that resolves to one of the feature's
        // own outer ring reports Equal() to the current list (it reads back as the Base-Flange's
        // owner), and that read-back is taken as "no change needed" — so the fillet carried on
        // rounding the ring it was always built on while the result read as a success. The same
        // request can also fault the definition write, so the guard has to stand.
        var ownedIndices = ReferenceOwnership.EdgesOwnedBy(edges, feature);
        // Each owned index is reported by its persistent id, falling back to the index number. For
        // example, 2 owned edges out of 5 lists both ids in the refusal.
        if (ownedIndices is { Count: > 0 })
        {
            return OperationResult.PreconditionFailed(
                $"{ToolName}: {ownedIndices.Count} of the {edges.Count} edge(s) {DescribeSelection(spec)} resolved " +
                $"to were created by '{spec.FeatureName}' itself " +
                $"(edge {string.Join(", ", ownedIndices.Select(i => pids.ElementAtOrDefault(i) ?? i.ToString()))}). " +
                "A fillet cannot round an edge it produced, and asking SolidWorks to do it faults the " +
                "definition write. Nothing was changed.",
                "Pick an edge that already exists where the fillet sits: call get_body_topology or locate_edge, " +
                "choose an edge whose owning feature is upstream of '" + spec.FeatureName + "', and pass its edgePid in edgePids.");
        }

        // Compares the fillet's committed list with the requested ids. An exact match means the
        // write would change nothing.
        if (FilletEdgeReattachment.CommittedEdgesAre(feature, topDoc, targetDoc, component, pids))
        {
            return OperationResult.PreconditionFailed(
                $"{ToolName}: '{spec.FeatureName}' already rounds exactly those {edges.Count} edge(s). " +
                "Nothing was changed, and re-sending this call cannot change it.",
                "Call locate_edge / get_body_topology to pick the edges you meant, then retry.");
        }

        // Read before the write so it captures the old list. A null result later reads as "edges
        // it would not report".
        var priorPids = FilletEdgeReattachment.ReadEdgePids(feature, topDoc, targetDoc, component);

        // A false return from the definition write is reported as ERROR with the fillet unchanged.
        if (!FilletEdgeReattachment.Move(feature, topDoc, targetDoc, component, pids))
        {
            return OperationResult.Error(
                ToolName + ": SolidWorks refused the new edge list for '" + spec.FeatureName +
                "' (ModifyDefinition returned false). The fillet is unchanged.");
        }

        // Registered only when the previous list came back non-empty. The closure restores those
        // ids and confirms them with the same committed-list comparison.
        if (priorPids is { Count: > 0 })
        {
            var restoreTo = priorPids;
            RegisterRestorePoint(
                $"'{spec.FeatureName}' back onto its previous {priorPids.Count} edge(s)",
                () => FilletEdgeReattachment.Move(feature, topDoc, targetDoc, component, restoreTo) &&
                      FilletEdgeReattachment.CommittedEdgesAre(feature, topDoc, targetDoc, component, restoreTo));
        }

        // The same comparison used for the no-op check now serves as verification. A mismatch
        // after an accepted write is the silent failure.
        if (!FilletEdgeReattachment.CommittedEdgesAre(feature, topDoc, targetDoc, component, pids))
        {
            return new OperationResult
            {
                Success = false,
                ErrorType = "SILENT_FAILURE",
                FeatureName = spec.FeatureName,
                UserFacingMessage =
                    $"ModifyDefinition reported success but '{spec.FeatureName}' does not read back on the " +
                    $"{edges.Count} requested edge(s).",
                Resolution =
                    "Call get_feature_details to read the fillet's edges and report them. Do NOT retry with " +
                    "emit_solidworks_macro.",
                Errors = ["'" + spec.FeatureName + "' did not take the requested edges."],
            };
        }

        // Counts the resolved edges, so the message says how many edges the fillet now rounds.
        var selectionDescription = $"the {edges.Count} edge(s) {DescribeSelection(spec)} names";
        // A null prior list cannot give a count, so it is described instead.
        var before = priorPids is null ? "edges it would not report" : $"the {priorPids.Count} edge(s) it rounded before";
        return Moved(spec.FeatureName, "fillet edges", before, selectionDescription, selectionDescription,
            $"Fillet **{spec.FeatureName}** now rounds {selectionDescription}, was {before}.");
    }

    /// <summary>
    /// A non-blank edgeSelector is quoted back to the caller. Otherwise the message names edgePids
    /// as the source.
    /// </summary>
    private static string DescribeSelection(ReplaceReferenceSpec spec)
        => string.IsNullOrWhiteSpace(spec.EdgeSelector) ? "edgePids" : "edgeSelector='" + spec.EdgeSelector + "'";

    /// <summary>
    /// Same rule for faces: the selector is quoted when present, otherwise facePid is named.
    /// </summary>
    private static string DescribeFaceSelection(ReplaceReferenceSpec spec)
        => string.IsNullOrWhiteSpace(spec.FaceSelector) ? "facePid" : "faceSelector='" + spec.FaceSelector + "'";

    /// <summary>
    /// Resolves the sketch's new plane. An explicit <c>planeName</c> wins over a face
    /// reference, so a caller naming <c>front</c> gets the standard datum even when a
    /// <c>face.*</c> reference is also at hand.
    /// </summary>
    private static bool TryResolveSketchTarget(
        IModelDoc2 doc, ReplaceReferenceSpec spec, out object? target, out string targetLabel, out IOperationResult? failure)
    {
        target = null;
        targetLabel = "";
        failure = null;

        // A non-blank planeName wins, and any face fields are then ignored.
        if (!string.IsNullOrWhiteSpace(spec.PlaneName))
        {
            // The normalized name is used both for the lookup and as the label, while the refusal
            // quotes the caller's raw planeName.
            var normalized = StandardPlaneNames.Normalize(spec.PlaneName);
            target = SketchPlaneReattachment.ResolvePlaneByName(doc, normalized);
            targetLabel = normalized;
            // Failure is set only when the name matched no plane, so the return value and the
            // failure stay consistent.
            failure = target is null
                ? OperationResult.PreconditionFailed(
                    ToolName + ": planeName='" + spec.PlaneName + "' does not name a plane in this document.",
                    "Call list_features(typeFilter='plane') for the exact name, or pass facePid/faceSelector " +
                    "to re-point the sketch onto a model face instead.")
                : null;
            return target is not null;
        }

        // Without a planeName, the sketch falls back to a face target through the same resolver
        // the extrude branch uses.
        if (!FaceTargetResolver.TryResolve(
                doc, spec.FacePid, spec.FaceSelector, ToolName, FaceTargetFields.Default,
                out var face, out failure))
        {
            return false;
        }

        target = face!.Face;
        targetLabel = FaceLabel(face.FacePid, spec.FaceSelector);
        return true;
    }

    /// <summary>
    /// A pid outranks a selector. For example, no pid and faceSelector 'top' give "the top face",
    /// and neither gives a generic label.
    /// </summary>
    private static string FaceLabel(string? facePid, string? faceSelector)
        => facePid is not null ? "face " + facePid : faceSelector is not null ? "the " + faceSelector + " face" : "the requested face";

    /// <summary>
    /// Every success passes through here with a feature count delta of 0, since re-pointing neither
    /// adds nor removes features, and a single read-back entry marked as verified.
    /// </summary>
    private static IOperationResult Moved(
        string featureName, string quantity, string before, string after, string expected, string message)
        => new OperationResult
        {
            Success = true,
            FeatureName = featureName,
            FeatureCountDelta = 0,
            UserFacingMessage = message,
            MutationReceipt = ValueReadbackEvidence.Receipt(
                ToolName,
                quantity,
                new[]
                {
                    new ValueReadback(featureName, before, after, expected, true),
                }),
        };
}
