using System.Text.RegularExpressions;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Concrete feature and document facts from the active document and the documents
/// saved by this build, which a plan step may be credited against. Each piece of
/// evidence can be claimed by one step only.
/// </summary>
public sealed class PlanResumeEvidence
{
    private const int ShortestDistinctiveWord = 4;
    private const char PluralMark = 's';

    private readonly List<PlanCapability> _features;
    private readonly List<IReadOnlySet<string>> _savedFiles;

    /// <summary>
    /// Evidence that nothing is found.
    /// </summary>
    public static PlanResumeEvidence Nothing => new([], []);

    public PlanResumeEvidence(IEnumerable<PlanCapability> featureKinds, IEnumerable<BuildDocument> buildDocuments)
    {
        // None kinds are dropped since they can never agree with an identity.
        _features = featureKinds.Where(kind => kind != PlanCapability.None).ToList();
        var names = buildDocuments.Select(document => document.Path)
            .OfType<string>()
            .Select(path => Path.GetFileNameWithoutExtension(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A word shared by several built documents cannot say which one a step is about,
        // so it is not evidence of anything.
        var shared = names.SelectMany(WordsOf).GroupBy(word => word).Where(group => group.Count() > 1)
            .Select(group => group.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _savedFiles = names.Select(name => WordsOf(name).Where(word => !shared.Contains(word))
            .ToHashSet(StringComparer.OrdinalIgnoreCase).ToReadOnlySet()).ToList();
    }

    public string Describe() => $"{_features.Count} feature(s) in the active document and {_savedFiles.Count} saved file(s) from this build";

    /// <summary>
    /// Claims evidence for a step:
    ///   - a saved build file that shares a word with the step text, or, for a
    ///     Document identity, the first remaining saved file;
    ///   - otherwise a feature whose capability agrees with the identity.
    /// Evidence is consumed as it is credited, so two steps never share one instance.
    /// </summary>
    internal bool TryClaim(PlanCapability identity, string stepText)
    {
        var stepWords = WordsOf(stepText).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fileMatch = _savedFiles.FindIndex(words => words.Overlaps(stepWords));
        // A Document step with no word match still takes the first remaining file, so documents
        // are credited in saved order.
        var fileIndex = fileMatch < 0 && (identity & PlanCapability.Document) != 0 && _savedFiles.Count > 0 ? 0 : fileMatch;
        if (fileIndex >= 0)
        {
            _savedFiles.RemoveAt(fileIndex);
            return true;
        }

        var featureIndex = _features.FindIndex(kind => PlanCapabilityVocabulary.Agree(identity, kind));
        if (featureIndex < 0) return false;
        _features.RemoveAt(featureIndex);
        return true;
    }

    // Lower-cased words of at least the distinctive length; a longer word ending in
    // the plural mark loses that one letter, so a plural name meets its singular.
    private static IEnumerable<string> WordsOf(string text) =>
        Words.Matches(text)
            .Select(match => match.Value.ToLowerInvariant())
            .Where(word => word.Length >= ShortestDistinctiveWord)
            .Select(word => word.Length > ShortestDistinctiveWord && word.EndsWith(PluralMark) ? word[..^1] : word);

    /// <summary>
    /// CamelCase is split at capitals, so "BasePlate" yields "base" and "plate", and an all-caps
    /// run such as "ABC" in "ABCPlate" stays one word.
    /// </summary>
    private static readonly Regex Words = new(@"\p{Lu}?\p{Ll}+|\p{Lu}+(?!\p{Ll})|\p{L}+", RegexOptions.Compiled);
}
