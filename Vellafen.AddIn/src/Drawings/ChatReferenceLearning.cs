using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Replica;
using Vellafen.Drawings.Session;
using Vellafen.Shared;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Learns the references a chat attached and builds its own standard from them alone — no
/// company standard, no dependency on the agent having found one. What the references do
/// not show, the agent asks the user.
/// </summary>
internal sealed class ChatReferenceLearning
{
    private readonly ReferencePatternLearner _learner;
    private readonly string _root;

    public ChatReferenceLearning(ReferencePatternLearner learner, string root)
    {
        _learner = learner ?? throw new ArgumentNullException(nameof(learner));
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _root = root;
    }

    /// <summary>The transient folder all chat sessions are kept under.</summary>
    public static string SessionsRootIn(VellafenFolders folders) => folders.Transient("drawing-chat");

    /// <summary>The folder this process keeps the sessions it learned in, apart from those of
    /// other processes.</summary>
    public static string RootIn(VellafenFolders folders) =>
        Path.Combine(SessionsRootIn(folders), Environment.ProcessId.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Only references whose fingerprint the prior standard lacks are learned again. The new
    /// standard is the union of old and new patterns, and its version is one above the prior
    /// version, or 1 on the first turn.
    /// </summary>
    public async Task<ChatReferencesLearned> LearnAsync(
        ReferenceDrawingPackage package, string chatId, DrawingChatScope prior,
        LearnProgress progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(package);
        // Guards against SolidWorks re-entering this code while learning runs. It is held until
        // the method returns.
        using var quiet = SolidWorksReentrancyGuard.Enter();
        var (id, filesDirectory) = PlaceOf(_root, chatId, prior);
        var known = prior?.Standard.ReferenceFingerprints ?? new Dictionary<string, string>();

        var fresh = ReferencePatternLearner.Fingerprinted(ReferencePatternLearner.PairFiles(package))
            .Where(pair => !known.ContainsKey(pair.Fingerprint)).ToList();
        var learned = await _learner.LearnAsync(
            fresh, ReferencePatternLearner.UnclaimedModels(package), package.Language, progress, ct)
            .ConfigureAwait(false);

        var standard = new StandardBuilder().Build(
            string.Empty,
            id,
            (prior?.Standard.Version ?? 0) + 1,
            PatternAccumulator.UnionByFingerprint(prior?.Standard.SourcePatterns, learned.Patterns, learned.LearnedAgainByName.ToReadOnlySet()));
        var scope = new DrawingChatScope(id, standard, filesDirectory, prior?.TemplatePath, LearnedNames(prior, fresh, standard));

        try
        {
            // Checked after learning but before anything is written, so a cancelled turn stores no
            // replicas and no template.
            ct.ThrowIfCancellationRequested();
            learned.StoreReplicasIn(new ReplicaStore(filesDirectory), standard); // kept alongside the standard
            var template = TemplateCopiedFrom(package, filesDirectory);
            var answered = template is null ? scope : scope with { TemplatePath = template };

            // A gap is kept only for fresh references the new standard actually records. Duplicate
            // fingerprints are collapsed case-insensitively so that ToDictionary cannot throw.
            var gaps = fresh.Where(reference => standard.ReferenceFingerprints.ContainsKey(reference.Fingerprint))
                .DistinctBy(reference => reference.Fingerprint, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(reference => reference.Fingerprint, learned.GapOf, StringComparer.OrdinalIgnoreCase);
            return new ChatReferencesLearned(answered, gaps);
        }
        catch // a new session leaves no folder behind when its learning fails
        {
            // Only a first-turn session owns its folder. A later turn reuses the prior folder, and
            // that folder must survive a failure.
            if (prior is null) DrawingChatSessions.RemoveFolderOf(scope);
            throw;
        }
        finally
        {
            // Work directories are removed on success and on failure alike.
            learned.DeleteRecordWorkDirectories();
        }
    }

    /// <summary>Every reference name the chat has learned, across turns.</summary>
    private static IReadOnlyList<string> LearnedNames(DrawingChatScope prior,
        IReadOnlyList<ReferencePatternLearner.PairToLearn> fresh, CompanyDrawingStandard standard) =>
        (prior?.ReferenceNames ?? Array.Empty<string>())
            .Concat(fresh.Where(learned => standard.ReferenceFingerprints.ContainsKey(learned.Fingerprint)).Select(learned => learned.Pair.Name))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The learned scope starting from the reference's drawing template, or null when
    /// the reference holds none.</summary>
    public static DrawingChatScope WithTemplate(ReferenceDrawingPackage package, DrawingChatScope learned)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(learned);
        string template = TemplateCopiedFrom(package, learned.ReplicaRoot);
        return template is null ? null : learned with { TemplatePath = template };
    }

    /// <summary>
    /// If several files are templates, the last one wins. Files with no local path are skipped.
    /// </summary>
    private static ReferenceFile TemplateOf(ReferenceDrawingPackage package) =>
        package.Files.LastOrDefault(file => !string.IsNullOrWhiteSpace(file.LocalPath)
            && DrawingReferenceKinds.ArtifactTypeOf(file.FileName ?? file.LocalPath) == "drawing_template");

    /// <summary>The directory this chat's learned file set goes in, and the id its standard
    /// names — those of an earlier turn when there is one.</summary>
    private static (string Id, string Directory) PlaceOf(string root, string chatId, DrawingChatScope prior)
    {
        // A later turn keeps the id and folder of the earlier turn, so the standard and its
        // replicas stay in one place across turns.
        string id = prior?.StandardId ?? DrawingChatScope.StandardIdFor(chatId);
        return (id, prior?.ReplicaRoot ?? Path.Combine(root, id));
    }

    /// <summary>Copies the reference's drawing template into the chat's file set — the one
    /// file <see cref="WithTemplate"/> points the agent at.</summary>
    private static string TemplateCopiedFrom(ReferenceDrawingPackage package, string replicaRoot)
    {
        ReferenceFile template = TemplateOf(package);
        // Returns null when there is no template or it has no local path, and then nothing is
        // created on disk.
        if (template is not { LocalPath: { } source }) return null;
        Directory.CreateDirectory(replicaRoot);
        string destination = Path.Combine(replicaRoot, Path.GetFileName(template.FileName ?? source));
        // Overwrites any template copied earlier under the same name, so a later turn's template
        // replaces it.
        File.Copy(source, destination, overwrite: true);
        return destination;
    }
}

/// <summary>The scope a chat's references give, and the replica gap of each learned
/// fingerprint.</summary>
internal sealed record ChatReferencesLearned(
    DrawingChatScope Scope, IReadOnlyDictionary<string, ReplicaGap> GapsByFingerprint);
