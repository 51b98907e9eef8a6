using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Planning;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Shared;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// The path a stored reference says its model was drawn from, and what could not be read while looking.
/// </summary>
public sealed record DrawnModelLookup(string? Path, IReadOnlyList<string> Unreadable);

/// <summary>
/// Every reference a standard's replica store holds, in no guaranteed order — what "refresh the sheets of this standard" has
/// to reconcile against the library — and what could not be read.
/// </summary>
public sealed record StoredReferenceLookup(
    IReadOnlyList<DrawingDocumentModel> References, IReadOnlyList<string> Unreadable);

/// <summary>
/// A standard's harvest of reference drawings, as the machine that took them left it. Each harvest is kept together with the
/// reference's <see cref="DrawingFingerprintKey">fingerprint</see>, and filed under the NAME of the model the reference was
/// harvested from rather than its path:
/// <code>
/// replicas/{standard}/{model file name}/reference.ddm.json      the Reference as it was, absolute paths noted
/// replicas/{standard}/{model file name}/reference.fingerprint   <see cref="DrawingFingerprintKey">its fingerprint</see>
/// replicas/{standard}/{model file name}/replica.identity.json   <see cref="ReplicaIdentity">the model it was harvested from: its name and the one path it was drawn from</see>
/// replicas/{standard}/{model file name}/sheet-format.{index}.slddrt  one per sheet of the drawn part, if the model names one
/// </code>
/// <para>Two things a file name alone does not say are written down beside the reference. Whether the reference is the one a
/// drawing asks for is the <b>fingerprint</b>. <b>Which model it is</b> is <see cref="ReplicaIdentity">the identity</see>,
/// which also tells whether the model is still at the version the reference was taken from.</para>
/// </summary>
public sealed class ReplicaStore
{
    /// <summary>The folder a standard's replicas live under, inside <see cref="DrawingTemplateLocator.StandardHarvestDirectory">the standard's harvest
    /// directory</see>. A reference is an ordinary DDM document, so it is read from the same paths every other reference is</summary>
    public const string FolderName = "replicas";

    /// <summary>The reference within a replica's directory — an ordinary DDM document, read and kept like any other</summary>
    public const string ReferenceFileName = "reference.ddm.json";

    /// <summary>The drawn document's fingerprint within a replica's directory — the identity it was produced for. Plain text,
    /// so it can be read without reading the reference</summary>
    public const string FingerprintFileName = "reference.fingerprint";

    /// <summary>The model a replica was harvested from — <see cref="ReplicaIdentity">its name and the one path it was drawn
    /// from</see>, and whether that is the file's current version</summary>
    public const string IdentityFileName = "replica.identity.json";

    /// <summary>The stem a sheet format is stored under, with the sheet's index after it: <c>sheet-format.0.slddrt</c>,
    /// <c>sheet-format.2.slddrt</c>. One file per sheet because a model names a format per sheet</summary>
    public const string SheetFormatStem = "sheet-format";

    /// <summary>Between <see cref="SheetFormatStem"/> and the sheet's index in a sheet-format file name</summary>
    private const char IndexSeparator = '.';

    /// <summary>The templates directory a default locator was built on, so a store pointed at one — a test's, or the host's —
    /// finds the harvests its locator does rather than the real cache beside them</summary>
    private readonly string? _templatesDirectory;

    /// <param name="templatesDirectory">The same override the standard's locator was given — so a store built against a test's
    /// templates folder finds that folder's replicas rather than the real cache's, and the two never disagree about where a
    /// harvest lives. Null reads the real cache</param>
    public ReplicaStore(string? templatesDirectory = null) => _templatesDirectory = templatesDirectory;

    /// <param name="standardId">The standard the harvest was of — its replicas are filed under that standard's <see cref="FolderName">replicas
    /// folder</see>, which is the whole of what keeps two standards' replicas apart</param>
    /// <returns>The directory it was stored in, or null when the record carries no document</returns>
    /// <exception cref="ArgumentException"><paramref name="standardId"/> is not one a standard folder is known by, or the
    /// reference names no model whose file can be told apart from another's — it cannot be filed under any file name</exception>
    public string? Save(string? standardId, ReferenceRecordBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        var reference = bundle.Record.Document;
        if (reference is null)
            return null;

        // Sheet formats are resolved from the record and its asset paths before the storage-level
        // Save. The model's measure is optional and may be null.
        return Save(standardId, reference, ReplicaSheetFormats.Of(bundle.Record, bundle.AssetPaths),
            bundle.Record.Fingerprint, bundle.Record.Model?.Measure);
    }

    /// <summary>
    /// Storage-level entry: the typed reference and the fingerprint that names it, and
    /// <paramref name="measure"/> of the model the harvest was taken from.
    /// </summary>
    /// <param name="standardId">The standard the replica is filed under — see <see cref="Save(string?, ReferenceRecordBundle)"/></param>
    /// <returns>The directory the replica was stored in</returns>
    /// <exception cref="ArgumentException"><paramref name="fingerprint"/> is blank, <paramref name="standardId"/> is not <see cref="DrawingTemplateLocator.IsSafeStandardId">one
    /// a standard folder is known by</see>, or the reference names no model whose file can be told apart from another's
    /// (<see cref="ReplicaIdentity.Of"/>) — the file name is half the key, so a reference that cannot supply one cannot be
    /// filed at all</exception>
    public string Save(
        string? standardId,
        DrawingDocumentModel reference,
        IReadOnlyDictionary<int, string> sheetFormats,
        string fingerprint,
        ModelMeasure? measure
    )
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
        // The identity supplies the model file name the replica is filed under, so it is resolved
        // before anything touches the disk. A reference that names no model fails here and leaves
        // no directory behind.
        var identity = ReplicaIdentity.Of(reference, measure)
            ?? throw new ArgumentException($"'{reference.File}' names no model in any view", nameof(reference));

        // Filing is by model file name only, so a second model with the same file name overwrites
        // this directory. The identity file is what lets a later read tell the two apart.
        var directory = ReplicaDirectory(standardId, identity.ModelFile);
        Directory.CreateDirectory(directory);
        // An existing reference is overwritten in place. Its old fingerprint stays on disk until
        // the new one is written, so a save interrupted here can leave the old fingerprint beside
        // the new reference.
        File.WriteAllText(Path.Combine(directory, ReferenceFileName), DdmJson.Serialize(reference));
        File.WriteAllText(Path.Combine(directory, IdentityFileName), identity.ToJson());
        StoreFormats(directory, sheetFormats);
        // The fingerprint is written last, after the reference, identity and formats. Until it
        // exists, ReadFingerprint returns null, so a save cut off midway is never matched by Find,
        // Holds, ModelOf or StoredReferences, and Withdraw deletes it.
        File.WriteAllText(Path.Combine(directory, FingerprintFileName), fingerprint);
        return directory;
    }

    /// <summary>The replica filed under a model file NAME, if one is stored and its fingerprint is among the admitted ones —
    /// and what could not be read while looking. A stored reference whose fingerprint is not admitted has been overtaken, and
    /// is not handed back</summary>
    /// <param name="standardId">The standard to look in — a replica is never shared across standards, so a file name
    /// harvested under one standard does not find another's replica of the same part</param>
    /// <param name="admitted">The fingerprints the standard's reference files are filed under — every one the harvest was
    /// taken across, so a drawing bearing any of the standard's drawings of the model finds its replica rather than only the
    /// first one</param>
    /// <param name="modelPath">The part or assembly the drawing refers to; only its file name is used</param>
    /// <returns>Nothing found when the standard or the model's file name is not a safe one</returns>
    public ReplicaLookup Find(string? standardId, IReadOnlyCollection<string> admitted, string? modelPath)
    {
        ArgumentNullException.ThrowIfNull(admitted);

        // A null path becomes an empty file name. IsSafeModelFileName then decides, so a null or
        // directory-only path finds nothing rather than throwing.
        var modelFile = Path.GetFileName(modelPath ?? "");
        var unreadable = new List<string>();
        if (standardId is null
            || !DrawingTemplateLocator.IsSafeStandardId(standardId)
            || !IsSafeModelFileName(modelFile))
            return new ReplicaLookup(null, unreadable);

        var directory = ReplicaDirectory(standardId, modelFile);
        // The fingerprint is checked before Load, so an overtaken replica is never parsed and its
        // failures are never added to unreadable.
        var stored = File.Exists(Path.Combine(directory, ReferenceFileName)) && InTheStandard(directory, admitted)
            ? Load(directory, unreadable)
            : null;
        return new ReplicaLookup(stored, unreadable);
    }

    /// <summary>
    /// Deletes every replica of a standard that no reference in the standard still carries.
    /// <paramref name="referenceFingerprints"/> are the fingerprints the standard's harvest was taken across,
    /// and a replica survives exactly while one of them is the fingerprint its reference is filed under — the same test
    /// <see cref="Find"/> and <see cref="ReplicaOf"/> make.
    /// </summary>
    /// <returns>What was deleted, and the replicas that could not be deleted; nothing when the standard is not a safe one.
    /// A replica whose fingerprint cannot be read is deleted too</returns>
    public ReplicaWithdrawal Withdraw(string? standardId, IReadOnlyCollection<string> referenceFingerprints)
    {
        ArgumentNullException.ThrowIfNull(referenceFingerprints);
        if (!DrawingTemplateLocator.IsSafeStandardId(standardId))
            return ReplicaWithdrawal.Nothing;

        // The list is materialised before any delete, so removing directories never changes the
        // enumeration that is still choosing them.
        var doomed = StoredDirectories(standardId)
            .Where(stored => !InTheStandard(stored, referenceFingerprints))
            .ToList();

        return Delete(doomed);
    }

    /// <summary>
    /// Deletes every replica a standard's store holds, whatever its references say about the library
    /// (unlike <see cref="Withdraw"/>, which keeps the ones the harvest's references still carry).
    /// </summary>
    /// <returns>What was deleted, and the replicas that could not be</returns>
    public ReplicaWithdrawal Forget(string? standardId)
    {
        if (!DrawingTemplateLocator.IsSafeStandardId(standardId))
            return ReplicaWithdrawal.Nothing;

        return Delete(StoredDirectories(standardId).ToList());
    }

    /// <returns>What was deleted, in the order given, and the failures in the same order</returns>
    private static ReplicaWithdrawal Delete(IReadOnlyList<string> directories)
    {
        var removed = new List<string>();
        var unreadable = new List<string>();
        foreach (var directory in directories)
        {
            try
            {
                // The directory is deleted recursively, so any stray file that shares the
                // replica's folder goes with it.
                Directory.Delete(directory, recursive: true);
                // Only the directory's name is reported, which is the model file name the replica
                // was filed under.
                removed.Add(Path.GetFileName(directory));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                unreadable.Add($"{directory}: deleting it failed ({ex.GetType().Name}: {ex.Message})");
            }
        }

        return new ReplicaWithdrawal(removed, unreadable);
    }

    /// <summary>Whether a stored replica is one of <paramref name="referenceFingerprints"/> — by its fingerprint file, which
    /// needs no other file readable; false when that file is missing or cannot be read</summary>
    private static bool InTheStandard(string directory, IReadOnlyCollection<string> referenceFingerprints)
    {
        var fingerprint = ReadFingerprint(directory);
        // An empty admitted collection matches nothing. Passing one to Withdraw would therefore
        // delete every replica in the standard.
        return fingerprint is not null && referenceFingerprints.Any(
            held => DrawingFingerprintKey.Matches(fingerprint, held));
    }

    /// <summary>The identity <see cref="Save"/> stored, read back — or null, with what could not be read noted</summary>
    private static ReplicaIdentity? IdentityOf(string directory, List<string> unreadable) =>
        Read(Path.Combine(directory, IdentityFileName), ReplicaIdentity.FromJson, unreadable);

    /// <returns>The replica stored in <paramref name="directory"/>, or null when it cannot be read in full — a half-written
    /// replica answers for nothing, which is the same as having none, and what could not be read is noted in
    /// <paramref name="unreadable"/> rather than thrown</returns>
    private static StoredReplica? Load(string directory, List<string> unreadable)
    {
        var identityPath = Path.Combine(directory, IdentityFileName);
        // With no identity file, a replica cannot be told apart from another model's reference
        // that has the same file name. It is reported as unreadable rather than handed back on the
        // strength of its name alone.
        if (!File.Exists(identityPath))
        {
            // A replica written before it carried its identity: which model its reference names can no longer be told
            // apart from another of the same file name.
            unreadable.Add($"{identityPath}: missing, so the model this reference was drawn from cannot be told apart from another of the same name — attach the reference again to recapture it");
            return null;
        }

        var document = Read(Path.Combine(directory, ReferenceFileName), DdmJson.Deserialize, unreadable);
        // Each read runs only if the one before it succeeded, so unreadable records the first
        // failure and nothing after it.
        var identity = document is not null ? IdentityOf(directory, unreadable) : null;
        // This fingerprint is read again even though Find has already checked it. Load must still
        // return null if the file vanished after that check.
        var fingerprint = identity is not null ? ReadFingerprint(directory) : null;
        return document is not null && identity is not null && fingerprint is not null
            ? new StoredReplica(document, identity, StoredFormats(directory), fingerprint, directory)
            : null;
    }

    /// <returns>What was read, or null when the file could not be read or parsed — with the file and the reason noted in
    /// <paramref name="unreadable"/></returns>
    private static T? Read<T>(string path, Func<string, T> parse, List<string> unreadable) where T : class
    {
        try
        {
            return parse(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidOperationException)
        {
            unreadable.Add($"{path}: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>The fingerprint a replica was stored under, or null when its fingerprint file is missing or cannot be read —
    /// which is what a half-written replica looks like</summary>
    private static string? ReadFingerprint(string directory)
    {
        var path = Path.Combine(directory, FingerprintFileName);
        try
        {
            // The fingerprint is trimmed, so a trailing newline added by hand editing still
            // matches.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // a fingerprint file that cannot be read answers for nothing, like one that never existed
            return null;
        }
    }

    /// <summary>The file a replica's sheet format is stored under — a pure name, so whatever stores a harvest's formats and
    /// whatever asks back for one agree on it without a directory existing to walk</summary>
    /// <param name="sheetIndex">The sheet's zero-based index within the drawn part</param>
    public static string SheetFormatFileName(int sheetIndex) =>
        $"{SheetFormatStem}{IndexSeparator}{sheetIndex.ToString(System.Globalization.CultureInfo.InvariantCulture)}{".slddrt"}";

    /// <summary>Files a harvest's sheet formats under its replica — each to its own file, and only those whose source file
    /// exists; the formats stored before are removed first, so none from an earlier harvest is left standing</summary>
    private static void StoreFormats(string directory, IReadOnlyDictionary<int, string> formats)
    {
        // Formats from the previous harvest are deleted first. Otherwise a sheet the new harvest
        // no longer names would keep its old format file, because only files that are being
        // written again get overwritten.
        foreach (var held in StoredFormats(directory).Values)
            File.Delete(held);
        // A source format file that no longer exists is skipped without an error, so its sheet
        // simply has no stored format.
        foreach (var (sheetIndex, stored) in formats.Where(format => File.Exists(format.Value)))
            File.Copy(stored, Path.Combine(directory, SheetFormatFileName(sheetIndex)), overwrite: true);
    }

    /// <summary>Every sheet format a replica kept, by the sheet it belongs to — whether the source of a format existed is
    /// <see cref="StoreFormats"/>'s question at the time of harvest, not this one</summary>
    private static IReadOnlyDictionary<int, string> StoredFormats(string directory) =>
        Directory.EnumerateFiles(directory, $"{SheetFormatStem}{IndexSeparator}*{".slddrt"}")
            .Select(path => (index: IndexOf(path), path))
            .Where(format => format.index is not null)
            .ToDictionary(format => format.index!.Value, format => format.path);

    /// <summary>The index a sheet-format file name answers for, or null for any file that is not one — clearly unrelated to the
    /// replica, as any stranger that shares the folder is</summary>
    private static int? IndexOf(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        // The enumeration pattern ensures the name starts with the stem and a separator. For
        // example, "sheet-format.2" yields "2". Because NumberStyles.None rejects signs and
        // spaces, "sheet-format.-1" and "sheet-format.x" are ignored.
        var sheet = name[(SheetFormatStem.Length + 1)..];
        return int.TryParse(sheet, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var sheetIndex)
            ? sheetIndex
            : null;
    }

    /// <summary>True when a model's file name is bare, so it cannot step out of its replica's directory when it is used to
    /// choose that directory</summary>
    public static bool IsSafeModelFileName(string? fileName) => ModelFileNames.IsBare(fileName);

    /// <summary>The directory a model's replica is filed under — its standard's replicas folder, then its model file's
    /// name</summary>
    /// <exception cref="ArgumentException"><paramref name="standardId"/> is not a safe standard id,
    /// or <paramref name="model"/> is not a bare model file name — either would write where nothing reading a replica can look,
    /// or outside the standard's library entirely</exception>
    private string ReplicaDirectory(string? standardId, string model)
    {
        if (!DrawingTemplateLocator.IsSafeStandardId(standardId))
            throw new ArgumentException("'" + standardId + "' is not a standard id", nameof(standardId));
        if (!IsSafeModelFileName(model))
            throw new ArgumentException("'" + model + "' is not a model file name", nameof(model));

        return Path.Combine(ReplicasOf(standardId), model);
    }

    /// <summary>The replicas folder of one known standard — <paramref name="standardId"/> having been checked by every caller
    /// where it arrives from outside</summary>
    private string ReplicasOf(string standardId) =>
        Path.Combine(DrawingTemplateLocator.StandardHarvestDirectory(standardId, _templatesDirectory), FolderName);

    /// <summary>The replica directories a standard's store holds — each carrying its reference file, whatever else it carries</summary>
    private IEnumerable<string> StoredDirectories(string? standardId)
    {
        // Every caller has checked standardId with IsSafeStandardId before this runs. The
        // null-forgiving operator rests on that check.
        var root = ReplicasOf(standardId!);
        return Directory.Exists(root)
            ? Directory.EnumerateDirectories(root).Where(directory => File.Exists(Path.Combine(directory, ReferenceFileName)))
            : [];
    }

    /// <summary>What a standard's replica store holds for <paramref name="fingerprint"/>: whether any replica stored under it
    /// is at its model's current version, the identities that could not be read, and what each outdated one says about
    /// it</summary>
    public ReplicaHolding Holds(string? standardId, string? fingerprint)
    {
        var unreadable = new List<string>();
        // Holds matches the fingerprint directly, without the admitted set used by Find. It
        // reports every stored replica under that fingerprint, whatever model name it is filed by.
        List<ReplicaIdentity> identities = DrawingTemplateLocator.IsSafeStandardId(standardId)
            ? StoredDirectories(standardId)
                .Where(directory => DrawingFingerprintKey.Matches(ReadFingerprint(directory), fingerprint))
                .Select(directory => IdentityOf(directory, unreadable))
                .OfType<ReplicaIdentity>()
                .ToList()
            : [];
        return new ReplicaHolding(
            identities.Any(identity => identity.IsCurrent),
            unreadable,
            [.. identities.Select(identity => identity.Outdated).OfType<string>()]);
    }

    /// <summary>The replica a standard's store holds for <paramref name="fingerprint"/>, found through the model
    /// <see cref="ModelOf"/> names for it — or null when there is none, or it cannot be read in full</summary>
    public StoredReplica? ReplicaOf(string? standardId, string? fingerprint)
    {
        var model = ModelOf(standardId, fingerprint);
        if (model is null)
            return null;

        // The lookup runs again through Find, so the replica is loaded with the same checks as any
        // other lookup. A replica whose identity is missing yields null even though ModelOf named
        // it.
        return Find(standardId, [fingerprint!], model).Found;
    }

    /// <summary>The model file name a standard's replica store names for <paramref name="fingerprint"/> — the same directory
    /// <see cref="ReplicaOf"/> resolves — for a host that needs the answer without a DDM to match it against</summary>
    public string? ModelOf(string? standardId, string? fingerprint)
    {
        if (!DrawingTemplateLocator.IsSafeStandardId(standardId))
            return null;

        // Directories are enumerated in no guaranteed order. When more than one replica matches
        // the fingerprint, which model name comes back is not fixed.
        return StoredDirectories(standardId)
            .Where(directory => DrawingFingerprintKey.Matches(ReadFingerprint(directory), fingerprint))
            .Select(Path.GetFileName)
            .FirstOrDefault();
    }

    /// <summary>The path the model was drawn from, as the reference stored for <paramref name="fingerprint"/> records it, and
    /// what could not be read while looking</summary>
    /// <param name="standardId">The standard to look in, which is the only place a replica is filed for its part</param>
    /// <param name="fingerprint">The drawing the part was drawn on</param>
    public DrawnModelLookup DrawnModelOf(string? standardId, string? fingerprint)
    {
        var unreadable = new List<string>();
        if (!DrawingTemplateLocator.IsSafeStandardId(standardId))
            return new DrawnModelLookup(null, unreadable);

        var path = StoredDirectories(standardId)
            .Where(directory => DrawingFingerprintKey.Matches(ReadFingerprint(directory), fingerprint))
            .Select(directory => Read(Path.Combine(directory, ReferenceFileName), DdmJson.Deserialize, unreadable))
            .OfType<DrawingDocumentModel>()
            .Select(ReplicaIdentity.DrawnModelPathOf)
            .FirstOrDefault(drawn => drawn is not null);
        return new DrawnModelLookup(path, unreadable);
    }

    /// <summary>Every reference a standard's replica store holds whose fingerprint is among the admitted ones, and what could
    /// not be read
    /// </summary>
    /// <param name="standardId">The standard to read from</param>
    /// <param name="admitted">The fingerprints the standard's reference files are filed under — replicas filed under any
    /// other are left out</param>
    public StoredReferenceLookup StoredReferences(string? standardId, IReadOnlyCollection<string> admitted)
    {
        ArgumentNullException.ThrowIfNull(admitted);

        var unreadable = new List<string>();
        return new StoredReferenceLookup(
            standardId is not null && DrawingTemplateLocator.IsSafeStandardId(standardId)
                ? [.. StoredDirectories(standardId)
                    .Where(directory => InTheStandard(directory, admitted))
                    .Select(directory => Read(Path.Combine(directory, ReferenceFileName), DdmJson.Deserialize, unreadable))
                    .OfType<DrawingDocumentModel>()
                ]
                : [],
            unreadable);
    }
}
