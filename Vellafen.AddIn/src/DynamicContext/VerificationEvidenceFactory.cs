using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.HoleWizard;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Builds the redundant evidence packets that decide whether a mutation was locally verified.
    /// The declaration never becomes evidence; every packet is derived from native execution or a
    /// second read, and every packet is accompanied by its own pre-state
    /// (enforced inside the receipt evaluator).
    /// </summary>
    internal static class VerificationEvidenceFactory
    {
        // Tolerant reading: the wire carries receipts as camelCase and a private or third-party
        // executor may add fields, so matching must ignore case and skip properties it does not
        // recognise.
        private static readonly JsonSerializerOptions ReceiptJsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// The executor's own receipt, if it self-reported one. Unreadable JSON yields null here
        /// and the host synthesises a receipt — a malformed self-report must never be the reason
        /// a mutation escapes verification.
        /// </summary>
        internal static MutationReceipt? TryReadMutationReceipt(JsonElement root)
        {
            // A receipt that is absent or not a JSON object counts as not self-reported. Returning
            // null sends the caller down the host-synthesised path, so a missing or malformed
            // field cannot turn into success.
            if (!root.TryGetProperty("mutationReceipt", out var element)
                || element.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Any deserialisation failure, such as a type mismatch in a known field, yields null.
            // This is the same outcome as an absent receipt, so a bad self-report never leaves the
            // mutation unverified.
            try
            {
                return JsonSerializer.Deserialize<MutationReceipt>(element, ReceiptJsonOptions);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps an executor's protocol, outcome, and rollback details but recomputes normalized
        /// intent on the trusted host. A malformed declaration still fails closed.
        /// </summary>
        internal static MutationReceipt HostValidateReceipt(
            string toolName,
            MutationReceipt candidate,
            JsonElement root)
        {
            // The record is copied with `with`, so the executor's own receipt is never changed.
            // ClaimedSuccess is forced to true so the evaluator judges the claim against the
            // evidence. Intent comes only from the tool name, so an executor cannot choose which
            // checks apply to it.
            var hostReceipt = candidate with
            {
                ClaimedSuccess = true,
                Intent = MutationIntentPolicy.Infer(toolName)
            };

            // Host geometry evidence is appended after the executor's packets. The rollback
            // description is passed through unchanged.
            return MutationReceiptEvaluator.Evaluate(
                hostReceipt,
                WithHostGeometryEvidence(
                    hostReceipt,
                    root,
                    hostReceipt.Verification.Evidence.ToArray()),
                hostReceipt.Rollback);
        }

        /// <summary>
        /// Keeps an operation-reported partial receipt, but makes the host the authority for
        /// normalized intent. Partial mutations remain unsuccessful/failed by receipt semantics.
        /// </summary>
        internal static MutationReceipt HostValidatePartialReceipt(
            string toolName,
            MutationReceipt candidate)
        {
            // Partial receipts get the same intent override but no host geometry evidence. Only
            // the evidence the operation already carried is evaluated.
            var hostReceipt = candidate with
            {
                ClaimedSuccess = true,
                Intent = MutationIntentPolicy.Infer(toolName)
            };

            return MutationReceiptEvaluator.Evaluate(
                hostReceipt,
                hostReceipt.Verification.Evidence,
                hostReceipt.Rollback);
        }

        /// <summary>
        /// Builds the strongest contract-conforming receipt available for an operation that did
        /// not self-report one: delegated and legacy paths, whose own claim is absent or untrusted.
        /// A nonzero feature-count delta is still only compatibility evidence here:
        /// it shows a node was added, not which one, and never supports that the new node has the
        /// requested type or parameters. Conforming executors should report structural evidence.
        /// </summary>
        internal static MutationReceipt BuildCompatibilityReceipt(
            string toolName,
            JsonElement root)
        {
            // No target document, configuration, component path or baseline is known here. The
            // expected feature name is taken only when featureName is a JSON string. Any other
            // kind leaves it null, so no name-based read-back can match.
            var receipt = MutationReceipt.Pending(
                toolName: toolName,
                claimedSuccess: true,
                targetDocument: null,
                componentPath: null,
                expectedFeatureName: root.TryGetProperty("featureName", out var nameElement)
                    && nameElement.ValueKind == JsonValueKind.String
                        ? nameElement.GetString()
                        : null);

            // Only a nonzero delta that fits in an int becomes a packet. A zero, fractional,
            // out-of-range or non-numeric delta falls through to the geometry-only path below.
            if (root.TryGetProperty("featureCountDelta", out var delta)
                && delta.ValueKind == JsonValueKind.Number
                && delta.TryGetInt32(out var change)
                && change != 0)
            {
                // The packet is marked as compatibility-only so that hole-create birth checks can
                // refuse it. For example, Create with delta +1 matches, Delete with delta -2
                // matches, and Create with delta -1 is recorded as changed but not matching.
                var compatibility = new VerificationEvidence
                {
                    Kind = VerificationEvidenceKind.ExecutionResult,
                    Source = "legacy-operation-result.compatibility.featureCountDelta",
                    MutationId = receipt.MutationId,
                    Successful = true,
                    Semantic = true,
                    Changed = true,
                    MatchesExpected = receipt.Intent == MutationIntent.Create && change > 0
                        || receipt.Intent == MutationIntent.Delete && change < 0,
                    After = $"featureCountDelta={change}",
                    Summary = "Compatibility-only evidence: the operation reported its own "
                        + "feature-count delta. The host read neither a before nor an after "
                        + "count, and a count delta shows only that a node appeared — never "
                        + "that it is the requested feature with the requested parameters.",
                    Metadata = new Dictionary<string, string> { ["compatibilityOnly"] = "true" }
                };

                return MutationReceiptEvaluator.Evaluate(
                    receipt,
                    WithHostGeometryEvidence(receipt, root, compatibility),
                    null);
            }

            // With no usable delta, the receipt rests on host geometry alone. With no geometry
            // either, it is evaluated with an empty evidence array.
            return MutationReceiptEvaluator.Evaluate(
                receipt,
                WithHostGeometryEvidence(receipt, root),
                null);
        }

        /// <summary>
        /// The existing array is returned as is when there is no geometry. Otherwise a new array
        /// one slot longer is built, with the geometry packet always in the last position.
        /// </summary>
        private static VerificationEvidence[] WithHostGeometryEvidence(
            MutationReceipt mutation,
            JsonElement root,
            params VerificationEvidence[] existing)
        {
            var geometry = ExecutorGeometryEvidence.TryCreate(root, mutation);
            if (geometry is null)
            {
                return existing;
            }
            var combined = new VerificationEvidence[existing.Length + 1];
            System.Array.Copy(existing, combined, existing.Length);
            combined[combined.Length - 1] = geometry;
            return combined;
        }

        /// <summary>
        /// A connection exposes two instruments: one that reports what it did, and one — on a
        /// different code path — that reads the document back. Both must be present before a
        /// mutation may report success.
        /// </summary>
        internal static bool ReceiptHasSemanticReadback(MutationReceipt receipt)
        {
            // Only a DirectStrongReference packet that corroborates independently qualifies. Any
            // other kind, even an independent one, does not count as a semantic read-back.
            return receipt.Verification.Evidence.Any(e =>
                e.Kind == VerificationEvidenceKind.DirectStrongReference && e.CorroboratesIndependently);
        }

        /// <summary>
        /// A mutation that *creates* something must be confirmed twice by *different*
        /// instruments. One says what it did; the other looks at the model. The host counts as
        /// an instrument — it observed the mutation's effect with its own hands, plus the
        /// authoritative structural admission for the native execution tool.
        /// </summary>
        internal static bool ReceiptHasHostBirthVerification(MutationReceipt receipt)
        {
            // Both flags must be set by different packets. The else-if means a single packet can
            // never supply both the host observation and the structural admission.
            var hostObserved = false;
            var structural = false;

            foreach (var evidence in receipt.Verification.Evidence)
            {
                // A packet that does not corroborate independently is ignored entirely, whatever
                // its kind or success.
                if (!evidence.CorroboratesIndependently)
                {
                    continue;
                }

                if (evidence.Kind == VerificationEvidenceKind.ExecutionResult)
                {
                    hostObserved = true;
                }
                else if (IsStructural(evidence))
                {
                    structural = true;
                }
            }

            return hostObserved && structural;
        }

        private static bool IsStructural(VerificationEvidence evidence)
        {
            return evidence.Kind is VerificationEvidenceKind.Readback
                or VerificationEvidenceKind.DocumentDiagnostics;
        }

        /// <summary>
        /// The host's complete per-action defaults now discharge the native hole actions.
        /// Their mutation-scoped read-back is enough for their narrow hole-family contract.
        /// General model mutations deliberately do not use this exemption; they need a
        /// prior-relationship structural probe supplied at their action boundary.
        /// </summary>
        internal static bool ReceiptHasAtomicHoleActionVerification(MutationReceipt receipt)
        {
            // Tools outside the atomic hole family never get this exemption, even if their
            // evidence would otherwise qualify.
            if (!HoleActionTurnClassifier.IsAtomicHoleActionTool(receipt.ToolName))
            {
                return false;
            }

            if (ReceiptHasSemanticReadback(receipt))
            {
                return true;
            }

            // Some hosts expose the targeted action but not a typed mutation read-back; the
            // mutation tool's own state delta remains the direct birth evidence. A declaration
            // or replayed old evidence does not discharge this exception.
            return HoleActionTurnClassifier.IsAtomicHoleCreateTool(receipt.ToolName)
                ? ReceiptHasAtomicHoleCreateBirth(receipt)
                : ReceiptHasAtomicHoleEditGeometry(receipt);
        }

        /// <summary>
        /// Unlike the general birth rule, the host observation here is judged by Successful,
        /// Changed and not compatibility-only, not by CorroboratesIndependently. A feature-count
        /// delta therefore can never discharge a hole creation.
        /// </summary>
        private static bool ReceiptHasAtomicHoleCreateBirth(MutationReceipt receipt)
        {
            var hostObserved = false;
            var structural = false;

            foreach (var evidence in receipt.Verification.Evidence)
            {
                if (evidence.Kind == VerificationEvidenceKind.ExecutionResult
                    && evidence.Successful && evidence.Changed
                    && !evidence.IsCompatibilityOnly)
                {
                    hostObserved = true;
                }
                else if (IsStructural(evidence) && evidence.CorroboratesIndependently)
                {
                    // Host feature reading, not declaration or compatibility arithmetic.
                    structural = true;
                }
            }

            return hostObserved && structural;
        }

        /// <summary>
        /// An edit needs one independent structural packet that saw a change. A read-back that only
        /// confirms the model still exists is not enough.
        /// </summary>
        private static bool ReceiptHasAtomicHoleEditGeometry(MutationReceipt receipt)
        {
            return receipt.Verification.Evidence.Any(e =>
                IsStructural(e) && e.Changed && e.CorroboratesIndependently);
        }

        /// <summary>
        /// Turns a native verification-tool result into evidence. A probe that failed or returned
        /// unreadable output is recorded as a failed probe, never an implicit success.
        /// A structural probe whose payload held nothing readable still yields an unsuccessful
        /// packet; a tool that is no verification probe yields nothing.
        /// </summary>
        internal static IReadOnlyList<VerificationEvidence> CreateProbeEvidence(
            LoopExecutionContext ctx,
            string toolName,
            string resultJson)
        {
            // Every packet below is bound to the gate's current mutation id, so evidence cannot be
            // replayed against a different mutation.
            var mutation = ctx.Gate.CurrentMutationReceipt;

            // The error check runs before parsing. Unparseable text, a non-empty error string or
            // success:false are all recorded as a failed probe, never dropped.
            if (LooksLikeProbeError(resultJson))
            {
                return One(new VerificationEvidence
                {
                    Kind = VerificationEvidenceKind.ProbeFailure,
                    Source = toolName,
                    MutationId = mutation.MutationId,
                    // A failed read still witnessed the receipt's scope; scoped it here so it
                    // names a failure instead of reading as a boundary problem downstream.
                    Target = ReceiptScope(mutation),
                    Successful = false,
                    Semantic = false,
                    Summary = "The verification probe failed or returned unusable output."
                });
            }

            try
            {
                using var document = JsonDocument.Parse(resultJson);
                var root = document.RootElement;

                // The boundary is decided before anything is read: a probe that looked at another
                // document witnessed a scope this receipt never declared, which is not evidence
                // the mutated document is intact.
                var readDocument = ReadAnotherDocument(mutation, root);
                // The cross-document check precedes every kind-specific branch. A foreign read can
                // therefore only ever produce a failed-probe packet.
                if (readDocument is not null)
                {
                    return One(CrossDocumentEvidence(mutation, toolName, root, readDocument));
                }

                if (BuildControlLoop.IsHierarchyVerificationProbe(toolName))
                {
                    return One(CreateHierarchyProbeEvidence(ctx, toolName, root, mutation));
                }

                // A tool that is neither a hierarchy probe nor a structural probe contributes no
                // evidence at all.
                if (!BuildControlLoop.IsStructuralVerificationProbe(toolName))
                {
                    return Array.Empty<VerificationEvidence>();
                }

                var hasStructuralPayload = HasStructuralPayload(toolName, root);
                var comparison = StructuralAgreement.Read(
                    ExecutorGeometryClaim.Of(mutation), root);
                // A packet is semantic only when the payload is readable and the comparison
                // actually ran. Changed and MatchesExpected additionally need Agrees to be true. A
                // null Agrees leaves both the match and contradiction flags false.
                var semantic = hasStructuralPayload && comparison.Compared;
                var probe = new VerificationEvidence
                {
                    Kind = string.Equals(toolName, "rebuild_and_collect_diagnostics", StringComparison.OrdinalIgnoreCase)
                        ? VerificationEvidenceKind.DocumentDiagnostics
                        : VerificationEvidenceKind.Readback,
                    Source = toolName,
                    MutationId = mutation.MutationId,
                    Target = ReceiptScope(mutation),
                    Successful = hasStructuralPayload,
                    Semantic = semantic,
                    Changed = semantic && comparison.Agrees == true,
                    MatchesExpected = semantic && comparison.Agrees == true,
                    ContradictsExpected = semantic && comparison.Agrees == false,
                    Expected = comparison.Expected,
                    Before = "mutation receipt pre-state",
                    After = root.GetRawText(),
                    Summary = hasStructuralPayload
                        ? comparison.Summary
                        : "The structural probe returned no readable structural payload."
                };
                // The feature-health packet exists only when the payload carries a
                // diagnostics.featureWarnings array. It accompanies the structural packet and
                // never replaces it.
                var featureHealth = CreateFeatureHealthEvidence(ctx, toolName, root, mutation);
                return featureHealth is null
                    ? One(probe)
                    : new[] { probe, featureHealth };
            }
            catch (JsonException)
            {
                // A parse failure here yields no packets. Unparseable text was already reported as
                // a failed probe above.
                return Array.Empty<VerificationEvidence>();
            }
        }

        private static VerificationEvidence[] One(VerificationEvidence evidence)
        {
            return new[] { evidence };
        }

        /// <summary>
        /// The component path takes precedence over the document as the recorded scope. The scope
        /// is null when the receipt declared neither.
        /// </summary>
        private static string? ReceiptScope(MutationReceipt mutation)
        {
            return mutation.ComponentPath ?? mutation.TargetDocument;
        }

        /// <summary>
        /// The document a document-scoped read actually described, when that is not the
        /// mutation's own document. Component-scoped receipts are exempt: their probes are
        /// asset-scoped and carry no document identity.
        /// </summary>
        internal static string? ReadAnotherDocument(
            MutationReceipt mutation, JsonElement root)
        {
            // Component-scoped receipts skip the identity check, because their probes carry no
            // document identity to compare.
            if (!string.IsNullOrWhiteSpace(mutation.ComponentPath))
            {
                return null;
            }

            var read = ProbeDocumentIdentity.TryRead(root);
            // When the identity read and the receipt's document name the same document, null is
            // returned. Any other result, possibly including a null read, is returned as the
            // foreign document.
            return ProbeDocumentIdentity.NamesTheSameDocument(read, mutation.TargetDocument)
                ? null
                : read;
        }

        private static VerificationEvidence CrossDocumentEvidence(
            MutationReceipt mutation, string toolName, JsonElement root, string readDocument)
        {
            return new VerificationEvidence
            {
                // Deliberately not a hierarchy read-back: the contract gate counts corroborators,
                // and a foreign-document read must never count toward verifying this mutation.
                Kind = VerificationEvidenceKind.ProbeFailure,
                Source = toolName,
                MutationId = mutation.MutationId,
                Target = readDocument,
                Successful = false,
                Semantic = false,
                Changed = false,
                MatchesExpected = false,
                ContradictsExpected = false,
                Before = "mutation receipt pre-state",
                After = root.GetRawText(),
                Summary = $"The probe read '{readDocument}', but this mutation was made in "
                    + $"'{mutation.TargetDocument}'. A read of a different document can neither "
                    + "confirm nor contradict it — re-run the probe with that document active."
            };
        }

        private static VerificationEvidence CreateHierarchyProbeEvidence(
            LoopExecutionContext ctx,
            string toolName,
            JsonElement root,
            MutationReceipt mutation)
        {
            // The expected name can come from the receipt or from the pending payload, so it is
            // resolved once before the three checks.
            var expectedFeature = ExpectedFeatureName(ctx);
            // Three questions, in order, each deciding the next.
            //
            // Did the *instrument* witness this scope, and can its rows be read at all? A part's
            // tree cannot see a component's features, and its absence is no verdict on them — so
            // a wrong instrument is a failed probe, not a "not corroborated".
            var instrumentIsRight = BuildControlLoop.PostMutationVerificationContract
                .HierarchyProbeCorroborates(toolName, mutation, ctx.DocType)
                && KnowsHowToReadRowsOf(toolName);

            // Did the receipt ask the tree a question it can answer at all, and does it name the
            // element to look for? An in-place edit may surface as a recreated-but-displaced
            // feature, so a present name cannot substantiate it (see
            // MutationIntentPolicy.FeatureTreeCanVerify).
            var probeCanSeeMutation = instrumentIsRight
                && MutationIntentPolicy.FeatureTreeCanVerify(mutation.Intent, mutation.ToolName)
                && !string.IsNullOrWhiteSpace(expectedFeature);

            var expectationMet = probeCanSeeMutation
                && !string.IsNullOrWhiteSpace(expectedFeature)
                && FeatureListContains(toolName, root, expectedFeature);
            var expectsPresent = mutation.Intent == MutationIntent.Create;
            // A present expected feature is proof regardless of what the list was filtered or
            // clipped down to; only the complete-tree assertion makes an *absent* one a verdict
            // rather than a sample.
            var viewIsCompleteTree = FeatureViewIsCompleteTree(root);
            // Presence is proof from any view, but absence is a verdict only on the complete tree.
            // For example, a Create whose name is missing from a filtered page gives
            // probeSawEnough false and a failed probe. The same absence in a complete tree gives a
            // contradiction.
            var probeSawEnough = expectationMet || viewIsCompleteTree;
            // The probe cannot see Modify-style intents, so in this branch expectsPresent
            // effectively separates Create from removal. Match and contradiction are always exact
            // opposites here.
            var matchesExpectedState = expectationMet == expectsPresent;
            var contradictsExpectedState = expectationMet != expectsPresent;

            // Without a verdict the read is a failed probe, whichever question it could not answer.
            if (!(probeCanSeeMutation && probeSawEnough))
            {
                // Every "no verdict" case yields the same failed-probe shape. Only the summary
                // distinguishes a wrong instrument, an unverifiable intent and a partial view.
                return new VerificationEvidence
                {
                    Kind = VerificationEvidenceKind.ProbeFailure,
                    Source = toolName,
                    MutationId = mutation.MutationId,
                    Target = ReceiptScope(mutation),
                    Successful = false,
                    Semantic = false,
                    Changed = false,
                    MatchesExpected = false,
                    ContradictsExpected = false,
                    Before = "mutation receipt feature-tree baseline",
                    After = root.GetRawText(),
                    Expected = expectedFeature,
                    Summary = !instrumentIsRight
                        ? WrongInstrumentSummary(ctx, toolName, mutation)
                        : !probeCanSeeMutation
                            ? "The post-mutation feature tree was read; it cannot corroborate an in-place edit, so it neither confirms nor contradicts this mutation."
                            : "The feature list did not contain '" + expectedFeature + "' "
                                + "AND it is not the complete tree (a filter or a page limit), so "
                                + "its absence proves nothing. Re-read the whole tree, or read the "
                                + "owning component with list_component_features."
                };
            }

            // From here the read is a verdict. Success is true even when it contradicts the
            // mutation, because the probe itself worked.
            return new VerificationEvidence
            {
                Kind = VerificationEvidenceKind.ExecutionResult,
                Source = toolName,
                MutationId = mutation.MutationId,
                Target = ReceiptScope(mutation),
                Successful = true,
                Semantic = true,
                Changed = matchesExpectedState,
                MatchesExpected = matchesExpectedState,
                ContradictsExpected = contradictsExpectedState,
                Before = "mutation receipt feature-tree baseline",
                After = root.GetRawText(),
                Expected = expectedFeature,
                Summary = matchesExpectedState && expectsPresent
                    ? "The post-mutation feature tree contains expected feature '" + expectedFeature + "'."
                    : matchesExpectedState
                        ? "The post-mutation feature tree no longer contains deleted feature '" + expectedFeature + "'."
                        : expectsPresent
                            ? "The feature tree does NOT contain '" + expectedFeature + "', which this mutation claims to have created."
                            : "The feature tree still contains '" + expectedFeature + "', which this mutation claims to have deleted."
            };
        }

        /// <summary>
        /// Precedence runs from the receipt's declared name, to the pending result, to the ledger's
        /// last native result. A blank receipt name falls through rather than ending the search.
        /// </summary>
        private static string? ExpectedFeatureName(LoopExecutionContext ctx)
        {
            // The receipt's own declaration wins: it was bound in the native transaction,
            // before any result could be argued with.
            if (!string.IsNullOrWhiteSpace(ctx.Gate.CurrentMutationReceipt?.ExpectedFeatureName))
            {
                return ctx.Gate.CurrentMutationReceipt!.ExpectedFeatureName;
            }

            // Then the payload the caller just proposed — the operation's own account of what
            // it created.
            var candidatePayloadJson = ctx.Gate.PendingMutationResultJson
                ?? ctx.Ledger.LastNativeFeatureEngineResultJson;
            if (!string.IsNullOrWhiteSpace(candidatePayloadJson))
            {
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(candidatePayloadJson);
                    var root = doc.RootElement;
                    // featureName is preferred over sketchName. A payload with neither, or an
                    // unparseable payload, yields null, which later forces a failed probe.
                    return ToolPayloadReader.ReadString(root, "featureName")
                        ?? ToolPayloadReader.ReadString(root, "sketchName");
                }
                catch
                {
                    // An unreadable payload names no feature.
                }
            }

            return null;
        }

        private static bool FeatureViewIsCompleteTree(JsonElement root)
        {
            return root.TryGetProperty("viewIsCompleteTree", out var flag)
                && flag.ValueKind == JsonValueKind.True;
        }

        internal static string NormalizeFeatureName(string name)
        {
            // Both sides of the comparison are normalised, because the payload can arrive with the
            // suppression glyph attached while the tree's own names normally do not.
            return FeatureNameNormalizer.Strip(name);
        }

        /// <summary>
        /// Membership in the rows-key table is the whole test. A probe missing from the table is
        /// treated as an instrument that cannot be read.
        /// </summary>
        internal static bool KnowsHowToReadRowsOf(string toolName) =>
            HierarchyProbeRowsKey.ContainsKey(toolName);

        private static string WrongInstrumentSummary(
            LoopExecutionContext ctx, string toolName, MutationReceipt mutation)
        {
            // The first listed probe for this mutation and document type is the one named in the
            // advice.
            var rightProbe = BuildControlLoop.PostMutationVerificationContract
                .HierarchyProbesFor(mutation, ctx.DocType)[0];
            return toolName + " does not list what " + mutation.ToolName
                + " changed, so nothing it returns can confirm or contradict this mutation. Run " + rightProbe + ".";
        }

        /// <summary>Missing names on either side mean "not confirmed", never "confirmed".</summary>
        private static bool FeatureListContains(string toolName, JsonElement root, string expectedFeature)
        {
            // An unknown tool, a missing rows key, or a non-array value all count as absent, never
            // as present.
            if (!TryReadProbeRows(toolName, root, out var rows))
            {
                return false;
            }

            var expected = NormalizeFeatureName(expectedFeature);
            // Rows without a string name are skipped. Names match case-insensitively after
            // normalisation on both sides.
            foreach (var entry in rows.EnumerateArray())
            {
                var name = ToolPayloadReader.ReadString(entry, "name");
                if (name is not null && string.Equals(NormalizeFeatureName(name), expected, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Where each hierarchy read-back puts its rows. A probe named here but spelled
        /// differently would be a dead key that "confirms" nothing.
        /// </summary>
        private static readonly Dictionary<string, string> HierarchyProbeRowsKey =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["list_features"] = "items",
                ["list_features_ui_order"] = "items",
                ["list_component_features"] = "items",
                ["list_components"] = "items",
                ["list_mates"] = "mates"
            };

        private static bool TryReadProbeRows(string toolName, JsonElement root, out JsonElement rows)
        {
            rows = default;
            // rows is set to default first, so an early false from the lookup still leaves the out
            // parameter assigned.
            return HierarchyProbeRowsKey.TryGetValue(toolName, out var key)
                && root.TryGetProperty(key, out rows)
                && rows.ValueKind == JsonValueKind.Array;
        }

        private static bool HasStructuralPayload(string toolName, JsonElement root)
        {
            // The receipt fixes the question; the native tools' own field names are how each
            // probe packages its answer.
            if (string.Equals(toolName, "get_mass_properties", StringComparison.OrdinalIgnoreCase))
            {
                // Either field alone is enough. The values are not read, so a null or zero mass
                // still counts as a payload.
                return root.TryGetProperty("massKg", out _) || root.TryGetProperty("volumeM3", out _);
            }

            if (string.Equals(toolName, "get_body_topology", StringComparison.OrdinalIgnoreCase))
            {
                return root.TryGetProperty("faceCount", out _) || root.TryGetProperty("edgeCount", out _);
            }

            // Diagnostics need only an object root. Any other tool that reaches here has no
            // recognised payload shape and is recorded as unsuccessful.
            return string.Equals(toolName, "rebuild_and_collect_diagnostics", StringComparison.OrdinalIgnoreCase)
                && root.ValueKind == JsonValueKind.Object;
        }

        /// <summary>
        /// Did the model skip a feature during the rebuild this probe just triggered?
        ///
        /// This is kept structured all the way through rather than joined into one string for a
        /// human eventually to parse: the question it answers is purely mechanical — whose
        /// name is it? — and names are compared through the normaliser so a suppression marker
        /// cannot defeat the match.
        ///
        /// The contradiction is also anchored to *mutation provenance*, not length: the count
        /// alone cannot say whether what broke was the attempted feature, a feature it built
        /// before, or one that was already broken.
        /// </summary>
        private static VerificationEvidence? CreateFeatureHealthEvidence(
            LoopExecutionContext ctx,
            string toolName,
            JsonElement root,
            MutationReceipt mutation)
        {
            // Without a structured warnings array there is no health verdict, and no packet is
            // produced.
            if (TryReadFeatureWarnings(root) is not { } warnings)
            {
                return null;
            }

            var broken = FeaturesThisRunBuiltThatAreInError(ctx, warnings);
            var scanWasCapped = FeatureWarningScanWasTruncated(root);
            // The mutation is contradicted only when its own expected feature is among the broken
            // ones. Other broken features from this run lower the match without contradicting it.
            var broughtAbout = NamesTheMutationsOwnFeature(mutation, broken);

            var summary = broken.Count > 0
                ? "The rebuild read the model and reported "
                  + string.Join(", ", broken) + " in error. "
                  + (broughtAbout
                      ? "'" + mutation.ExpectedFeatureName + "' is the feature this mutation set out to create, so the mutation did NOT land cleanly — this contradicts it rather than merely following it."
                      : "These are features this run created, so the run cannot be reported as a clean success: repair or remove them, then rebuild again.")
                  + (scanWasCapped
                      ? " The feature-error walk also hit its cap, so there may be further broken features it never reached."
                      : "")
                : scanWasCapped
                    // A cap says the walk did not read the whole tree — it must never read as
                    // every feature being healthy.
                    ? "The feature-error walk hit its cap before it finished, so it never read the whole tree. "
                      + "No feature this run created was seen in error; the unread remainder is unknown, not broken."
                    : "The rebuild read the model and reported no feature this run created in error.";

            // A capped walk that found nothing inside it has answered a question it could not
            // finish. Reporting it as a completed health read would let a success stand on a
            // feature the walk never looked at.
            if (broken.Count == 0 && scanWasCapped)
            {
                return new VerificationEvidence
                {
                    // Indeterminate rather than a broken feature.
                    Kind = VerificationEvidenceKind.ProbeFailure,
                    Source = toolName,
                    MutationId = mutation.MutationId,
                    Target = ReceiptScope(mutation),
                    Successful = false,
                    Semantic = false,
                    Changed = false,
                    MatchesExpected = false,
                    ContradictsExpected = false,
                    Before = "pre-mutation feature health",
                    After = summary,
                    Summary = summary
                };
            }

            // A capped walk that did find broken features still reports them as a real verdict.
            // The cap is mentioned only in the summary.
            return new VerificationEvidence
            {
                Kind = VerificationEvidenceKind.FeatureHealth,
                Source = toolName,
                MutationId = mutation.MutationId,
                Target = ReceiptScope(mutation),
                Successful = true,
                Semantic = true,
                Changed = false,
                MatchesExpected = broken.Count == 0,
                ContradictsExpected = broughtAbout,
                Before = "pre-mutation feature health",
                After = summary,
                Summary = summary
            };
        }

        /// <summary>
        /// Whether the feature the mutation was set up to create is among those reported broken —
        /// the anchor that turns a skip from "something this run left behind" into "the mutation
        /// didn't land". Compared through the same normaliser as everywhere else, so the tree's
        /// own skip marker on the reported name cannot defeat it.
        /// </summary>
        private static bool NamesTheMutationsOwnFeature(
            MutationReceipt mutation, IReadOnlyList<string> broken)
        {
            var expected = mutation.ExpectedFeatureName;
            // An empty or null expected name never anchors a contradiction.
            return expected is { Length: > 0 }
                && broken.Any(name => string.Equals(
                    NormalizeFeatureName(name), NormalizeFeatureName(expected),
                    StringComparison.OrdinalIgnoreCase));
        }

        private static bool FeatureWarningScanWasTruncated(JsonElement root)
        {
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("diagnostics", out var diagnostics)
                && diagnostics.ValueKind == JsonValueKind.Object
                && diagnostics.TryGetProperty("featureWarningScanTruncated", out var capped)
                && capped.ValueKind == JsonValueKind.True;
        }

        /// <summary>The structured `featureWarnings` array, if the payload carried one.</summary>
        private static JsonElement? TryReadFeatureWarnings(JsonElement root)
        {
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("diagnostics", out var diagnostics)
                || diagnostics.ValueKind != JsonValueKind.Object
                || !diagnostics.TryGetProperty("featureWarnings", out var warnings)
                || warnings.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            return warnings;
        }

        /// <summary>
        /// The subset of reported features this run actually created. Matching happens on
        /// *structured* fields — the feature's name and its message list — so both sides go
        /// through one normaliser. Only genuine errors count; an information line is
        /// diagnostics, not a blocked health read.
        /// </summary>
        private static IReadOnlyList<string> FeaturesThisRunBuiltThatAreInError(
            LoopExecutionContext ctx, JsonElement warnings)
        {
            // The ledger's committed names are normalised once into a case-insensitive set, so
            // report names with suppression markers still match.
            var created = new HashSet<string>(
                ctx.Ledger.CommittedFeaturesThisRun.Select(f => NormalizeFeatureName(f.Name)),
                StringComparer.OrdinalIgnoreCase);
            // With nothing committed this run, no feature can be attributed. The health packet
            // then matches the expectation even if the model reports errors elsewhere.
            if (created.Count == 0)
            {
                return Array.Empty<string>();
            }

            var broken = new List<string>();
            foreach (var entry in warnings.EnumerateArray())
            {
                var name = ToolPayloadReader.ReadString(entry, "name");
                // A name is listed once even when it appears in several entries. The first
                // spelling seen is the one kept for the summary.
                if (name is not null
                    && created.Contains(NormalizeFeatureName(name))
                    && NamesAnError(entry)
                    && !broken.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    broken.Add(name);
                }
            }
            return broken;
        }

        private static bool NamesAnError(JsonElement entry)
        {
            // Entries without a warnings array, or that are not objects, never count as errors.
            if (entry.ValueKind != JsonValueKind.Object
                || !entry.TryGetProperty("warnings", out var messages)
                || messages.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            foreach (var message in messages.EnumerateArray())
            {
                // Non-string messages are skipped. Only a message that the severity check classes
                // as unhealthy marks the feature broken, so information lines do not.
                if (message.ValueKind == JsonValueKind.String
                    && FeatureHealthSeverity.NamesAnUnhealthyFeature(message.GetString()))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool LooksLikeProbeError(string resultJson)
        {
            try
            {
                using var doc = JsonDocument.Parse(resultJson);
                // An error field counts only as a non-blank string. An empty error, or an error of
                // another type, does not by itself fail the probe.
                if (doc.RootElement.TryGetProperty("error", out var errorEl)
                    && errorEl.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(errorEl.GetString()))
                {
                    return true;
                }

                // Only a literal false counts here. A missing success field, or a non-boolean one,
                // is not treated as failure.
                if (doc.RootElement.TryGetProperty("success", out var successEl)
                    && successEl.ValueKind == JsonValueKind.False)
                {
                    return true;
                }
            }
            catch (JsonException)
            {
                return true;
            }

            return false;
        }
    }
}
