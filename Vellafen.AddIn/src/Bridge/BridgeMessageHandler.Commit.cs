using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.Drawings;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Session;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Drawings.Agent;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bridge
{
  public sealed partial class BridgeMessageHandler
  {
    /// <summary>
    /// Settings → Standards → references added from a dialog (or dragged onto the library): type
    /// the detected candidates, save each (the server extracts Advanced Properties on save, which
    /// is what makes the group checks valid next turn), then let the teacher classify the rest.
    /// WHY per file: learning files at different types scores badly, so each pair is learned
    /// separately, and one bad file learns nothing rather than a blend — the rest are untouched.
    /// WHY unknown members are not retyped: they were picked as what they are; retyping them just
    /// because a candidate exists would re-add members the user removed.
    /// </summary>
    private async Task HandleSettingsStandardCommitReferencesAsync(BridgeEnvelope envelope, IWebViewBridge bridge)
    {
      var request = ReferenceCommitRequest.Of(envelope.Payload);
      // The plan is taken, not read, so a second commit with the same plan id finds nothing and
      // answers action_failed; a null request skips the lookup entirely.
      var held = request is null ? null : _referencePlan.Take(request.PlanId, ScopeOf(request.StandardId));
      var commit = request is null ? null : held?.CommitFor(request);
      // A missing request, an unknown or already taken plan, and a plan that yields no commit for
      // this request all end here with an empty file list and cancelled false.
      if (commit is null)
      {
        SettingsOperationLog.Record(CommitReferencesOperation, false);
        await SendLearnResultAsync(bridge, envelope.RequestId, false, cancelled: false, error: "action_failed", files: new JArray()).ConfigureAwait(false);
        return;
      }

      var plan = held.Plan;
      await SignedInWork.RunAsync(plan.Scope,
        "adding references to '" + plan.Scope.StandardId + "'",
        async () =>
        {
          var scope = plan.Scope;
          // WHY held, not listed once: storing a members file changes the standard's members list,
          // so one listing would not say which members a scheme covers by the last pair.
          var heldReferences = await HeldReferencesAsync(scope).ConfigureAwait(false);
          // Pairs whose scheme conflicts with what the standard already holds are learned apart;
          // both of their paths go in a case-insensitive set so the learn step below can hand
          // their terms through.
          var separate = SchemePairing.Conflicting(commit.Pairs, heldReferences);
          var separateFiles = separate.SelectMany(x => new[] { x.Scheme.Path, x.Members.Path }).ToHashSet(StringComparer.OrdinalIgnoreCase);
          // A conflicting pair whose scheme is present is left out of typing and uploading here;
          // every other pair contributes both its scheme and its members file, and unknowns are
          // added after the pairs.
          var typing = commit.Pairs.Where(x => !(x.Scheme.Is && separate.Contains(x))).SelectMany(x => new[] { x.Scheme, x.Members }).Concat(commit.Unknowns).ToList();
          // All files are committed at once; the result is a list rather than an array because the
          // learn loop appends one entry per learned pair.
          var committed = (await Task.WhenAll(typing.Select(async t =>
          {
            // The attachment id is looked up by full path, so a relative and an absolute spelling
            // of the same file share one id.
            var path = Path.GetFullPath(t.Path);
            var attachmentId = AttachmentIdOf(commit.AttachmentIds, path);
            return await CommitFileAsync(scope, path,
              // WHY per file: a typed copy stands alone (the same model must not also sit a second
              // time under its raw name, where nothing learns from it). Unknowns keep their name,
              // since they carry no classification to know them by.
              t is ClassifiedReference c ? c.WithTyping(TypedReferenceName.Of(path, c.Type)) : t,
              StoredOf(t.WithAttachmentId(attachmentId)))
              .ConfigureAwait(false);
          }).ToArray())).ToList();
          // WHY per files: a scheme and its members file go up together, one scheme at a time —
          // learning files at different types scores badly, so two pairs are never learned as one.
          foreach (var pair in commit.Pairs)
          {
            // A pair is learned only when both halves saved; learning a scheme without its
            // members, or the reverse, would learn from half a pair.
            if (pair.Scheme.Upload?.Outcome != DrawingArtifactOutcome.Saved || pair.Members.Upload?.Outcome != DrawingArtifactOutcome.Saved)
              continue;

            // Terms are passed only for pairs in the conflicting set; every other pair is learned
            // with null terms.
            var learn = await LearnPickAsync(bridge, scope, new[] { pair.Scheme.Upload, pair.Members.Upload }, commit.AttachmentIds, separateFiles.Contains(pair.Scheme.Path) ? pair.Terms : null).ConfigureAwait(false);
            committed.Add(new CommittedPick(new[] { pair.Scheme.Upload, pair.Members.Upload }, Array.Empty<RefusedReference>(), learn));
          }

          // The standard file is written from everything stored, both the per-file commits and the
          // learned pairs, before the answer goes out, so the page never shows a result the file
          // does not hold yet.
          await WriteStandardFileAsync(scope, () => new StandardFiles(StandardFileWrites())
            .AppliedAsync(scope, committed.SelectMany(x => x.Stored)), envelope.RequestId, bridge).ConfigureAwait(false);
          await AnswerCommittedAsync(bridge, envelope.RequestId, committed, CommitReferencesOperation).ConfigureAwait(false);
        },
        () => AnswerStoppedAddAsync(bridge, envelope.RequestId)).ConfigureAwait(false);
    }
  }
}
