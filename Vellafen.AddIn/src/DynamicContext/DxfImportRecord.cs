using System;
using System.Collections.Concurrent;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// What a document must still hold for the engineer's reading of a DXF to
    /// describe it: no file of its own, and the feature list as it came out of
    /// the import.
    /// </summary>
    internal sealed class DxfImportRecord
    {
        private readonly BuildCheckpoint _atImport;
        private readonly DateTime? _modifiedAtImport;

        internal DxfImportRecord(string sourcePath, IModelDoc2 imported)
        {
            SourcePath = sourcePath;
            _atImport = new BuildCheckpoint(imported);
            // The newest feature modification time is recorded now; a later call compares against
            // it to detect an edit that leaves the feature count unchanged.
            _modifiedAtImport = DiskCopyFreshness.NewestFeatureModificationUtc(imported);
        }

        internal string SourcePath { get; }

        /// <summary>
        /// The document while it still holds only what this import put there:
        /// no file of its own, no features added since, and no feature modified
        /// since the import. Null when the record must be retired.
        /// </summary>
        internal IModelDoc2? DocumentIfItHoldsOnlyTheImport()
        {
            try
            {
                var doc = _atImport.Document;
                // A document that gains a path has been saved to its own file, and new features
                // mean it was built on, so either one retires the record.
                if (string.IsNullOrWhiteSpace(doc.GetPathName())
                    && !_atImport.HasNewFeatures)
                {
                    var newestNow = DiskCopyFreshness.NewestFeatureModificationUtc(doc);
                    // Null equals null here, so a document with no feature times at import still
                    // matches while it stays with none.
                    if (newestNow == _modifiedAtImport)
                        return doc;
                }

                return null;
            }
            catch (Exception)
            {
                // A document whose COM proxy died has nothing to say.
                return null;
            }
        }
    }
}
