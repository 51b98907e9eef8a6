using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolidWorks.Interop.sldworks;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Learns a stored standard from its reference drawings: the references the standard has not learned yet are
/// read (in SolidWorks and by the model), their patterns join the standard's, and the next version is saved
/// to the service. A standard that could not be read is never started again as version 1.
/// </summary>
internal sealed class ReferenceLearningSubsystem : IReferenceLearningSubsystem
{
    private readonly ReferencePatternLearner _learner;
    private readonly IReferenceLearningClient _standards;

    public ReferenceLearningSubsystem(ISldWorks swApp, ISynchronizeInvoke uiTarget, FeatureTreeExtractor extractor,
        IModelTurnClient chat, string modelId, IReferenceLearningClient standards)
    {
        _learner = new ReferencePatternLearner(swApp, uiTarget, extractor, chat, modelId, ReferenceRecordUse.Uploaded);
        _standards = standards ?? throw new ArgumentNullException(nameof(standards));
    }

    public async Task<CompanyDrawingStandard> LearnStandardAsync(ReferenceDrawingPackage package, CancellationToken cancellationToken = default,
        LearnProgress progress = null)
    {
        if (package is null) throw new ArgumentNullException(nameof(package));
        // Guards against SolidWorks re-entering this code while the references are open.
        using var quiet = SolidWorksReentrancyGuard.Enter();

        var fetched = await new StoredStandards(_standards).FetchAsync(package.StandardId, cancellationToken).ConfigureAwait(false);
        if (fetched.Failure != null)
            throw new InvalidOperationException("The standard was not learned: " + fetched.Failure + ".");
        var prior = fetched.Standard;
        var known = prior?.ReferenceFingerprints ?? new Dictionary<string, string>();

        // Only the references the standard has not learned are read again.
        var fresh = ReferencePatternLearner.Fingerprinted(ReferencePatternLearner.PairFiles(package))
            .Where(pair => !known.ContainsKey(pair.Fingerprint)).ToList();
        if (fresh.Count == 0 && prior != null)
            return prior;

        var learned = await _learner.LearnAsync(fresh, ReferencePatternLearner.UnclaimedModels(package), package.Language,
            progress, cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked before anything is written, so a cancelled learn saves no version.
            cancellationToken.ThrowIfCancellationRequested();
            var standard = new StandardBuilder().Build(
                package.OrgId ?? prior?.OrgId ?? string.Empty,
                package.StandardId ?? prior?.StandardId ?? string.Empty,
                (prior?.Version ?? 0) + 1,
                PatternAccumulator.UnionByFingerprint(prior?.SourcePatterns, learned.Patterns, learned.LearnedAgainByName.ToReadOnlySet()));
            // Saving must not switch the standard in use on or off.
            standard.IsActive = fetched.Active ?? false;

            var saved = await _standards.SaveWithOutcomeAsync(standard, cancellationToken).ConfigureAwait(false);
            if (!saved.Saved)
                throw new InvalidOperationException(
                    $"The learned standard was not saved: HTTP {saved.StatusCode} ({saved.Reason}).");
            Logger.Info($"[Standards] '{standard.StandardId}' v{standard.Version} learned from {fresh.Count} new reference(s), " +
                        $"{standard.SourcePatterns.Count} pattern(s) in all");
            return standard;
        }
        finally
        {
            // Work directories are removed on success and on failure alike.
            learned.DeleteRecordWorkDirectories();
        }
    }
}
