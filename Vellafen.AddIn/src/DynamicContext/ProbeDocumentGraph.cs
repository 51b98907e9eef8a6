using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Vellafen.FeatureEngine.Context;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Reads which documents relate to a part or assembly, and applies properties to a chosen
    /// set of them.
    ///
    /// <para>
    /// WHERE-USED IS A CLOSED SET. SOLIDWORKS keeps no where-used index outside PDM, so
    /// referencing documents are found by walking --
    ///
    ///   - every document that is OPEN, reading its dependency list and keeping the ones that
    ///     name this document; and
    ///   - every document under a folder the caller names, which is enumerated and read the
    ///     same way.
    ///
    /// Both the propagation report and the document graph SAY so. A document that is neither
    /// open nor under the searched folder can reference this one, and this code cannot see
    /// it. The boundary is reported rather than hidden.
    /// </para>
    ///
    /// <para>
    /// A propagation in which some document could not be written, or some document could not
    /// be read, is reported as incomplete rather than as propagated.
    /// </para>
    /// </summary>
    internal sealed class ProbeDocumentGraph
    {
        /// <summary>
        /// A single recursive listing of a warm network share can be tens of thousands of
        /// paths, and every candidate costs a dependency read. The listing is capped and the
        /// cap is reported, rather than declaring the scan complete.
        /// </summary>
        private const int MaxFolderCandidates = 300;

        private readonly ISldWorks _swApp;
        private readonly InPlaceSave _inPlace;
        private readonly ILogger _logger;

        private const string WhereUsedIsNotAnIndex =
            "SOLIDWORKS has no where-used index outside PDM, so referencedBy names only the " +
            "documents that were searched. A document that is neither open nor under " +
            "searchFolder can reference this one without appearing here. Pass searchFolder to " +
            "widen the search.";

        internal ProbeDocumentGraph(ISldWorks swApp, InPlaceSave inPlace, ILogger logger)
        {
            _swApp = swApp;
            _inPlace = inPlace;
            _logger = logger;
        }

        // ------------------------------------------------------------------ GRAPH

        internal string Graph(IModelDoc2 doc, IReadOnlyDictionary<string, object> input)
        {
            var rootPath = RootPathOf(doc);
            if (rootPath is null) return JsonSerializer.Serialize(new { error = UnsavedRootRefusal(doc) });

            var searchFolder = ToolInputReader.GetFirstString(input, "searchFolder", "folder");
            var snapshot = ReadGraph(doc, rootPath, searchFolder, out var truncated);

            return JsonSerializer.Serialize(new
            {
                rootPath,
                rootTitle = snapshot.RootTitle,
                references = snapshot.References.Select(Row).ToList(),
                referencedBy = snapshot.ReferencedBy.Select(Row).ToList(),
                coverage = new
                {
                    searchedScopes = snapshot.SearchedScopes,
                    documentsSearched = snapshot.DocumentsSearched,
                    // Hitting the enumeration cap means the search did not cover the whole
                    // folder.
                    unresolved = truncated,
                    complete = false,
                    whereUsed = WhereUsedIsNotAnIndex,
                    rootDependenciesReadable = snapshot.RootDependenciesReadable,
                    rootDependenciesUnreadBecause = snapshot.RootDependenciesUnreadBecause,
                    referencesUnknown = snapshot.Unreadable.Count,
                    unreadable = UnreadableRows(snapshot),
                },
            }, DocumentGraphWire.Options);
        }

        private static IReadOnlyList<UnreadableRow> UnreadableRows(DocumentGraphSnapshot snapshot)
        {
            return snapshot.Unreadable
                .Select(row => new UnreadableRow(row.Path, row.Because))
                .ToList();
        }

        // -------------------------------------------------------------- PROPAGATION

        internal string Propagate(
            IModelDoc2 doc,
            IReadOnlyDictionary<string, object> input,
            UnsavedWhenTheTurnBegan before)
        {
            var rootPath = RootPathOf(doc);
            if (rootPath is null) return JsonSerializer.Serialize(new { error = UnsavedRootRefusal(doc) });

            var properties = ReadProperties(input);
            var scope = DocumentPropagation.ParseScope(ToolInputReader.GetFirstString(input, "scope"));
            var named = ToolInputReader.GetStringList(input, "documents");
            var includeClosed = ToolInputReader.GetBool(input, "includeClosedDocuments", false);
            var save = ToolInputReader.GetBool(input, "save", false);
            var configuration = ToolInputReader.GetFirstString(input, "configuration") ?? "";
            var searchFolder = ToolInputReader.GetFirstString(input, "searchFolder", "folder");

            var snapshot = ReadGraph(doc, rootPath, searchFolder, out var searchTruncated);
            var plan = DocumentPropagation.Plan(
                snapshot, scope, named, properties, includeClosed,
                // Only require SaveAs when something will actually be saved. Without save the
                // write is in memory and the file on disk is still current, so either scope is
                // safe for that document.
                save ? RefusalToSave : null);

            if (plan.Refused)
            {
                return JsonSerializer.Serialize(new
                {
                    propagated = false,
                    refused = true,
                    scope = DocumentPropagation.ScopeName(scope),
                    refusal = plan.Refusal,
                });
            }

            var written = new List<PropagationOutcome>();
            foreach (var target in plan.Targets)
                written.Add(Apply(target, properties, configuration, save, before));

            // Failed and applied partition the outcomes by Applied. A row held in memory with
            // earlier work counts as applied but not as saved.
            var failed = written.Where(outcome => !outcome.Applied).ToList();
            var applied = written.Where(outcome => outcome.Applied).ToList();
            var savedCount = applied.Count(outcome => outcome.Row.Saved == true);
            var unknown = DocumentPropagation.UnknownDocuments(snapshot, scope);

            // When the files BELOW the root could not be read there is no walk below it at
            // all. Under a document-level scope the result would otherwise read "0 documents
            // referenced" and the agent had no way to know that was not a finding.
            var referencesUnknown =
                !snapshot.RootDependenciesReadable &&
                (scope == PropagationScope.Document || scope == PropagationScope.Both);

            return new PropagationResult(
                Success: failed.Count == 0 && unknown.Count == 0 && !referencesUnknown,
                DocumentPropagation.ScopeName(scope),
                Configuration: configuration.Length == 0 ? "document-level" : configuration,
                Saved: save && failed.Count == 0 && savedCount == applied.Count,
                PropertiesWritten: properties.Count,
                DocumentsWritten: applied.Count,
                Documents: applied.Select(outcome => outcome.Row).ToList(),
                DocumentsFailed: failed.Select(outcome => outcome.Row).ToList(),
                Skipped: plan.Skipped.Select(row => new SkippedRow(row.Path, row.Reason)).ToList(),
                Coverage: new PropagationCoverage(
                    Searched: snapshot.SearchedScopes,
                    // Where-used is never an index, so the search is never complete; a capped
                    // folder listing says so in front of the boundary.
                    Complete: false,
                    Unsearched: (searchTruncated ? $"The folder search stopped at {MaxFolderCandidates} candidates. " : "") + WhereUsedIsNotAnIndex,
                    ReferencesReadable: snapshot.RootDependenciesReadable,
                    ReferencesUnreadBecause: snapshot.RootDependenciesUnreadBecause,
                    DocumentsUnreadable: unknown.Count,
                    Unreadable: UnreadableRows(snapshot)),
                Message: Summarise(
                    applied.Count, savedCount, failed.Count, plan.Skipped.Count, save, unknown.Count, referencesUnknown,
                    written.SelectMany(outcome => outcome.Notices)),
                // Every file a property was stored on, whether or not it was saved.
                ChangedDocuments: written.Select(outcome => outcome.Changed).OfType<string>().ToList(),
                SavedDocuments: written
                    .Where(outcome => outcome.Row.Saved == true)
                    .Select(outcome => outcome.Row.Document)
                    .ToList()).ToJson();
        }

        /// <summary>
        /// Turns the commit's verdict into sentence text, in one place. A refusal and a save
        /// that failed read differently on purpose: a failure has already written the
        /// properties, so "not saved" says less than "the properties are in memory".
        /// </summary>
        private static string NotSavedBecause(InPlaceSaved saved) => saved switch
        {
            InPlaceSaved.Refused r =>
                "the properties were written but not saved, so they are in memory only and the " +
                "document stays open: " + r.Why,
            InPlaceSaved.Failed f =>
                "the properties were written but the save failed (" + f.Why +
                "), so they are in memory only and the document stays open.",
            _ => "",
        };

        /// <summary>
        /// Says why a document could not be saved in place, or returns null when it can --
        /// checked BEFORE anything is written, so a refusal never leaves a half-written batch
        /// behind.
        ///
        /// A document that is not open has no refusal of its own: it will be opened before it
        /// is written, so the question is whether that open plus save is possible, which is
        /// exactly what <see cref="InPlaceSave.RefusalForUnopened"/> asks.
        /// </summary>
        private string? RefusalToSave(DocumentNode node)
        {
            var open = _swApp.GetOpenDocumentByName(node.Path) as IModelDoc2;
            // An open document is judged by its in-memory state. A closed one is judged on whether
            // it could be opened and then saved.
            var because = open is not null
                ? InPlaceSave.RefusalFor(open)
                : InPlaceSave.RefusalForUnopened(node.Path);
            return because is null ? null : NotWritten(because);
        }

        /// <summary>
        /// Writes the refusal in the words the agent needs: the circumstance, then the fact
        /// that nothing happened to the document.
        /// </summary>
        private static string NotWritten(string refused) =>
            refused + " The property was not written to it.";

        /// <summary>
        /// The reason for a value that IS on the document but not on disk. Same shape as
        /// NotWritten but with the actual state, so a caller reading the body sees "the
        /// property is here, the file was not touched" instead of "not written".
        /// </summary>
        private static string HeldBecause(SaveBlock block) =>
            "the properties were written but not saved: " + SaveBlocks.Reason(block) +
            ". They are in memory only and the document stays open.";

        private PropagationOutcome Apply(
            DocumentNode target,
            IReadOnlyDictionary<string, string> properties,
            string configuration,
            bool save,
            UnsavedWhenTheTurnBegan before)
        {
            var openedHere = false;
            IModelDoc2? doc = null;
            try
            {
                // A document that is not open is opened by THIS call. Without save, a property
                // written to it would never reach disk, so such a document is refused rather
                // than opened.
                if (!save && _swApp.GetOpenDocumentByName(target.Path) is not IModelDoc2)
                {
                    return PropagationOutcome.Failed(new PropagatedDocument(
                        target.Path,
                        "is not open, and save was not requested. Opening it to write a " +
                        "property that is never saved would leave it open and modified with " +
                        "nothing on disk changed. Re-run with save to change this document."));
                }

                doc = OpenOrGet(target, out openedHere);
                if (doc is null)
                {
                    return PropagationOutcome.Failed(new PropagatedDocument(
                        target.Path, "could not be opened, so no property was written."));
                }

                if (save)
                {
                    // Checked before anything is written, not a noted failure after.
                    var refused = InPlaceSave.RefusalFor(doc);
                    if (refused is not null)
                    {
                        return PropagationOutcome.Failed(
                            new PropagatedDocument(target.Path, NotWritten(refused)));
                    }
                }

                // Read back through SOLIDWORKS rather than trusting the write: a value it
                // refuses is reported against that document, so none is overstated.
                var manager = doc.Extension.get_CustomPropertyManager(configuration);
                var changes = new List<PropertyChange>();
                foreach (var pair in properties)
                {
                    // The value held before the write is read first, so the row can show the
                    // previous value next to the new one. A property that did not exist reads back
                    // as null and is recorded as an empty string.
                    manager.Get5(pair.Key, false, out var currentText, out _, out _);
                    var addResult = manager.Add3(
                        pair.Key,
                        (int)swCustomInfoType_e.swCustomInfoText,
                        pair.Value,
                        (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
                    // Read back after Add3 and compared ordinally with the requested text. Stored
                    // is false whenever SOLIDWORKS keeps a different value, even one that differs
                    // only in case, whatever Add3 returned.
                    manager.Get5(pair.Key, false, out var storedValue, out _, out _);
                    changes.Add(new PropertyChange(
                        Name: pair.Key,
                        Previous: currentText ?? "",
                        Value: storedValue ?? "",
                        Stored: string.Equals(storedValue, pair.Value, StringComparison.Ordinal),
                        Status: addResult));
                }

                // The rebuild runs after every property is written and before any save, so the
                // saved file reflects the new values. Every row that reaches this point reports
                // Rebuilt as true.
                doc.ForceRebuild3(true);

                // A document this call did not open may already hold earlier work. Such a
                // document is not saved from here: the properties stay in memory and the
                // reason is reported.
                var everLit = save && !openedHere ? before.EarlierWorkIn(target.Path) : null;
                // The save runs only when save was requested and no earlier work was found.
                // Otherwise saved stays null, and the reason for the row comes from everLit or
                // isSaved instead.
                var saved = save && everLit is null ? _inPlace.Save(_swApp, doc) : null;
                // Saved means the save completed, or nothing was saved because save was off. A
                // document held back for earlier work is not saved here, but it still counts as
                // applied in the outcome below.
                var isSaved = saved is null ? everLit is null : saved is InPlaceSaved.Done;
                var saveErrors = saved is InPlaceSaved.Failed f ? f.Errors : 0;
                var stored = changes.All(change => change.Stored);

                // An unverified write is not a written document: it is reported, and it
                // does NOT count toward writtenCount or the document list.
                return new PropagationOutcome(
                    Applied: stored && (isSaved || everLit is not null),
                    Changed: changes.Any(change => change.Stored) ? target.Path : null,
                    Row: new PropagatedDocument(
                        Document: target.Path,
                        Error: stored
                            ? (everLit is not null ? HeldBecause(everLit.Value)
                               : isSaved ? ""
                               : NotSavedBecause(saved!))
                            : "SOLIDWORKS read back a different value than was written, so the property did not take.")
                    {
                        Title = target.Title,
                        Changes = changes.Select(change =>
                            new PropagatedProperty(change.Name, change.Previous, change.Value, change.Stored, change.Status)).ToList(),
                        Rebuilt = true,
                        Saved = save && everLit is null && isSaved,
                        SaveErrors = save && everLit is null && !isSaved ? saveErrors : 0,
                        OpenedForThisWrite = openedHere,
                    })
                {
                    // Notices come only from a completed save. Refused or failed saves contribute
                    // no notices to the summary.
                    Notices = saved is InPlaceSaved.Done done ? done.Notices : [],
                };
            }
            catch (Exception ex)
            {
                // Any exception after the open becomes a failed row carrying the exception
                // message. The finally block still closes the document if this call opened it.
                _logger?.LogWarning(ex, "propagate_document_property failed on {Path}", target.Path);
                return PropagationOutcome.Failed(new PropagatedDocument(target.Path, ex.Message));
            }
            finally
            {
                // A document this call opened is closed again, unless it holds work that is
                // not on disk yet.
                if (openedHere && doc is not null && !WorkNotOnDisk.In(doc))
                {
                    OpenDocument.Close(_swApp, doc);
                }
            }
        }

        private IModelDoc2? OpenOrGet(DocumentNode target, out bool openedHere)
        {
            openedHere = false;
            // An already open document is returned as it is, with openedHere left false, so it is
            // never closed by Apply.
            if (_swApp.GetOpenDocumentByName(target.Path) is IModelDoc2 open) return open;
            int errors = 0;
            int warnings = 0;
            var doc = (IModelDoc2?)_swApp.OpenDoc6(
                target.Path,
                (int)DocumentTypeOf(target.Path),
                (int)swOpenDocOptions_e.swOpenDocOptions_Silent,
                "",
                ref errors,
                ref warnings);
            // OpenDoc6 returns null on failure, and the errors and warnings it reports are not
            // examined. openedHere is true only when this call actually produced the document, so
            // the finally block never closes one the user already had open.
            openedHere = doc is not null;
            return doc;
        }

        // ------------------------------------------------------------------ SEARCH

        private DocumentGraphSnapshot ReadGraph(
            IModelDoc2 doc, string rootPath, string? searchFolder, out bool truncated)
        {
            // A self-reference is dropped, and duplicate dependency paths collapse to one node,
            // compared without regard to case.
            var references = DependenciesOf(doc, out var rootUnread)
                .Where(path => !PathsMatch(path, rootPath))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(NodeFor)
                .ToList();

            var scopes = new List<string> { "open documents" };
            // Open documents are added before folder files, so Distinct below keeps the copy that
            // came from the open documents.
            var candidates = OpenDocumentPaths().ToList();
            truncated = false;

            if (!string.IsNullOrWhiteSpace(searchFolder) && Directory.Exists(searchFolder))
            {
                var folderCandidates = FolderCandidates(searchFolder!).ToList();
                // Truncation is judged on the full listing, not on the capped list. For example,
                // 301 files under the folder keeps 300 of them and reports unresolved as true.
                truncated = folderCandidates.Count > MaxFolderCandidates;
                candidates.AddRange(folderCandidates.Take(MaxFolderCandidates));
                scopes.Add(searchFolder!);
            }

            // Open documents first, so a document both open and under the folder is read once.
            var unique = candidates
                .Where(path => !PathsMatch(path, rootPath))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A candidate that cannot be read is said on the wire, not written off as
            // "references nothing" -- that silence was indistinguishable from a clean
            // result.
            var unreadable = new List<UnreadableDocument>();

            // ReferencesRoot fills unreadable as a side effect. The list is materialised here so
            // that the unreadable list is complete before the count below is taken.
            var referencedBy = unique
                .Where(path => ReferencesRoot(path, rootPath, unreadable))
                .Select(NodeFor)
                .ToList();

            return new DocumentGraphSnapshot(
                RootPath: rootPath,
                RootTitle: doc.GetTitle() ?? "",
                RootReadOnly: RootIsReadOnly(doc),
                References: references,
                ReferencedBy: referencedBy,
                SearchedScopes: scopes,
                DocumentsSearched: unique.Count - unreadable.Count,
                Unreadable: unreadable,
                RootDependenciesUnreadBecause: rootUnread);
        }

        private bool ReferencesRoot(
            string candidate, string rootPath, System.Collections.Generic.ICollection<UnreadableDocument> unreadable)
        {
            try
            {
                // Enough to decide membership: the candidate's dependency list names the root
                // or it does not.
                var dependencies = DependencyPaths(
                    _swApp.GetDocumentDependencies2(candidate, true, false, false));
                return dependencies.Any(path => PathsMatch(path, rootPath));
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "dependency read failed for {Path}", candidate);
                // NOT counted as "references nothing": the caller is told this document
                // could not be read at all, so a where-used search cannot present an
                // incomplete answer as a negative one.
                unreadable.Add(new UnreadableDocument(candidate, $"{ex.GetType().Name}: {ex.Message}"));
                // A false result here is only a filter answer. The document was already recorded
                // as unreadable, so the report does not treat it as a non-user.
                return false;
            }
        }

        /// <summary>
        /// The root's own reference list, or the reason it could not be read. Null
        /// distinguished from an empty list, because "nothing referenced" and "the question
        /// could not be asked" are different outcomes for the designer.
        /// </summary>
        private IReadOnlyList<string> DependenciesOf(IModelDoc2 doc, out string? unreadBecause)
        {
            try
            {
                // The boolean arguments are passed to the SOLIDWORKS dependency call as they
                // stand, and the result is parsed by DependencyPaths.
                var raw = doc.Extension.GetDependencies(true, false, false, true, true);
                unreadBecause = null;
                return DependencyPaths(raw);
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "GetDependencies failed");
                unreadBecause = $"{ex.GetType().Name}: {ex.Message}";
                // An empty list is returned together with a non-null reason. Callers must check
                // the reason, because the empty list alone looks like "references nothing".
                return [];
            }
        }

        private IEnumerable<string> OpenDocumentPaths()
        {
            if (_swApp.GetDocuments() is not object[] docs) yield break;
            foreach (var item in docs)
            {
                if (item is not IModelDoc2 open) continue;
                var path = open.GetPathName();
                if (!string.IsNullOrWhiteSpace(path)) yield return path;
            }
        }

        private static IEnumerable<string> FolderCandidates(string folder)
        {
            IEnumerable<string> all;
            try
            {
                all = Directory.EnumerateFiles(folder, "*.*", SearchOption.AllDirectories).ToList();
            }
            catch (Exception)
            {
                // An unreadable folder yields nothing rather than failing the whole where-used
                // query: the coverage report already says the search is bounded by what is
                // open plus the folders named.
                yield break;
            }

            foreach (var path in all)
            {
                if (IsDocumentPath(path)) yield return path;
            }
        }

        private bool RootIsReadOnly(IModelDoc2 doc)
        {
            try
            {
                return doc.IsOpenedReadOnly();
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "read-only read failed for the active document");
                // When the read-only state cannot be read, the root is treated as read-only, so a
                // failed check never presents the document as writable.
                return true;
            }
        }

        private DocumentNode NodeFor(string path)
        {
            var open = _swApp.GetOpenDocumentByName(path) as IModelDoc2;
            // Only a document that is not open is checked on disk. An open document counts as
            // present even if its file has since gone.
            var missing = open is null && !File.Exists(path);
            return new DocumentNode(
                Path: path,
                Title: open?.GetTitle() ?? Path.GetFileName(path),
                DocumentType: DocumentTypeName(path),
                ReadOnly: open?.IsOpenedReadOnly() ?? (!missing && IsReadOnlyOnDisk(path)),
                Missing: missing,
                Open: open is not null);
        }

        private static bool IsReadOnlyOnDisk(string path)
        {
            // A failure to read the file attributes reports the file as not read-only.
            try { return new FileInfo(path).IsReadOnly; }
            catch (Exception) { return false; }
        }

        private static string? RootPathOf(IModelDoc2 doc)
        {
            var path = doc.GetPathName();
            // An empty or whitespace path means the document was never saved. Graph and Propagate
            // both refuse such a document before doing any search.
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }

        private static bool PathsMatch(string? left, string right)
            => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The dependency list is read as a flat array of strings; only the entries that are
        /// document paths are kept. Anything else reads as no dependencies.
        /// </summary>
        internal static IReadOnlyList<string> DependencyPaths(object? raw)
        {
            if (raw is string[] flat)
            {
                return flat.Where(IsDocumentPath).ToArray();
            }

            return [];
        }

        private static bool IsDocumentPath(string? candidate)
            => !string.IsNullOrWhiteSpace(candidate)
               && candidate!.IndexOf(Path.DirectorySeparatorChar) >= 0
               && DocumentExtensions.Contains(Path.GetExtension(candidate), StringComparer.OrdinalIgnoreCase);

        private static swDocumentTypes_e DocumentTypeOf(string path) =>
            Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".sldasm" => swDocumentTypes_e.swDocASSEMBLY,
                ".slddrw" => swDocumentTypes_e.swDocDRAWING,
                _ => swDocumentTypes_e.swDocPART,
            };

        internal static string DocumentTypeName(string path) =>
            Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".sldasm" => "Assembly",
                ".slddrw" => "Drawing",
                ".sldprt" => "Part",
                _ => "",
            };

        private static readonly string[] DocumentExtensions = [".sldprt", ".sldasm", ".slddrw"];

        // --------------------------------------------------------------- ROW MAPPING

        /// <summary>
        /// One file's outcome. A document is only part of the result when this is
        /// <see cref="Applied"/>; otherwise it goes to the failure list.
        /// </summary>
        private readonly record struct PropagationOutcome(bool Applied, string? Changed, PropagatedDocument Row)
        {
            /// <summary>
            /// What was said for THIS file and nothing else, gathered into the summary after
            /// the loop.
            /// </summary>
            internal IReadOnlyList<string> Notices { get; init; } = [];

            internal static PropagationOutcome Failed(PropagatedDocument row) => new(false, null, row);
        }

        private static DocumentRow Row(DocumentNode node) =>
            new(node.Path, node.Title, node.DocumentType, node.Open, node.ReadOnly, node.Missing);

        /// <summary>
        /// "property" and "value" name one pair; "properties" names a map. Both are read, so a
        /// singular "property" alongside a properties object is not silently lost.
        /// </summary>
        private static IReadOnlyDictionary<string, string> ReadProperties(
            IReadOnlyDictionary<string, object> input)
        {
            // Keys are case-insensitive, so property names that differ only in case collapse into
            // one entry, and the last one written wins.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in ToolInputReader.GetNestedInput(input, "properties") ?? new Dictionary<string, object>())
            {
                var text = ToolInputReader.ScalarText(pair.Value);
                // A map entry whose value has no scalar text is dropped rather than written as an
                // empty string.
                if (text is not null) map[pair.Key] = text;
            }

            // The single property is read after the map, so when both name the same property, the
            // single value overrides the map's value.
            var single = ToolInputReader.GetFirstString(input, "property");
            if (!string.IsNullOrWhiteSpace(single))
                map[single] = ToolInputReader.GetFirstString(input, "value") ?? "";

            return map;
        }

        /// <summary>
        /// A refusal, not a read failure: name the actual cause instead of fabricating
        /// candidates.
        /// </summary>
        private static string UnsavedRootRefusal(IModelDoc2 doc) =>
            $"'{doc.GetTitle()}' has never been saved, so it has no path and nothing on disk " +
            "can reference it. Propagation walks references between saved files; save this " +
            "document first.";

        private readonly record struct PropertyChange(string Name, string Previous, string Value, bool Stored, int Status);

        private static string Summarise(
            int written, int saved, int failed, int skipped,
            bool save, int unknown, bool referencesUnknown, IEnumerable<string> notices) =>
            $"wrote {written} document(s)" +
            (save ? $" and saved {saved} of them" : " in memory") +
            (failed > 0 ? $"; {failed} failed" : "") +
            (skipped > 0 ? $"; {skipped} skipped" : "") +
            // A document that could not be read could be exactly one that uses this document,
            // so an incomplete search is said outright rather than left to the counts.
            (unknown > 0
                ? $". This is NOT a complete propagation: {unknown} document(s) could not be " +
                  "read, so whether they use this document is unknown and they were not written"
                : "") +
            (referencesUnknown
                ? ". This is NOT a complete propagation: the files this document uses could " +
                  "not be read, so none of them were written"
                : "") +
            string.Concat(notices.Select(notice => ". " + notice));
    }
}
