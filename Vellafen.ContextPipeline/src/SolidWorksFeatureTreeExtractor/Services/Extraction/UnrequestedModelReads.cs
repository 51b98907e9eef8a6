using System;
using System.Collections.Generic;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.FeatureEngine.Context;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction
{
    /// <summary>
    /// Model reads requested with no consumer.
    ///
    /// Every member is wrapped in one <c>UnrequestedRead</c> scope, so each read is
    /// recorded as the unrequested read it is.
    /// A caller that decides to act on an answer still uses the gated extractor API.
    /// </summary>
    public sealed class UnrequestedModelReads
    {
        /// <summary>
        /// Top-level feature depth for <see cref="TopLevelFeatures"/>.
        /// </summary>
        private const int TopLevelOnly = 1;

        /// <summary>
        /// <c>ExtractToDepth</c> special value meaning "walk every nesting level".
        /// </summary>
        private const int EveryLevel = -1;

        /// <summary>
        /// Only holder of the extractor; every public read below goes through it inside an
        /// unrequested-read scope.
        /// </summary>
        private readonly FeatureTreeExtractor _extractor;

        public UnrequestedModelReads(ILogger<FeatureTreeExtractor>? logger = null)
        {
            // A null logger is passed straight through, so this type works with no logging
            // configured.
            _extractor = new FeatureTreeExtractor(logger);
        }

        /// <summary>Document metadata, with no tree walk.</summary>
        public MetadataModel DocumentMetadata(IModelDoc2 doc)
        {
            return Unrequested(() => _extractor.ExtractDocMetaOnly(doc));
        }

        /// <summary>Top-level features only, with no child walk.</summary>
        public List<FeatureTreeNode> TopLevelFeatures(IModelDoc2 doc)
        {
            return Unrequested(() => _extractor.ExtractToDepth(doc, TopLevelOnly, FeatureTreeDetail.Identity));
        }

        /// <summary>
        /// The index outline: the index counters together with the features of every
        /// nesting level and their own parameters.
        /// </summary>
        public ModelIndexOutline IndexOutline(IModelDoc2 doc)
        {
            // Both reads run inside one scope, so the counters and the full-depth walk are
            // recorded as a single unrequested read.
            return Unrequested(() => new ModelIndexOutline(
                _extractor.ExtractIndexFacts(doc),
                _extractor.ExtractToDepth(doc, EveryLevel, FeatureTreeDetail.OwnParameters)));
        }

        /// <summary>Root component instance count, or <c>null</c> when it could not be read.</summary>
        public int? ComponentCount(IModelDoc2 doc)
        {
            return Unrequested(() => _extractor.ExtractComponentCount(doc));
        }

        /// <summary>
        /// Runs one unrequested read inside its own reads scope and returns the answer.
        /// </summary>
        private static T Unrequested<T>(Func<T> read)
        {
            // Disposing the scope ends the recording even when the read throws; the exception
            // still reaches the caller.
            using (UnrequestedRead.Begin())
            {
                return read();
            }
        }
    }
}
