namespace Vellafen.AddIn.Core
{
    // The pure policy half of the eager document warm, split out so it is testable
    // without Vellafen.FeatureEngine or a SolidWorks document. DocumentContextRefresh
    // reads live document state (document type, component count, feature count)
    // through SolidWorks and hands the plain numbers here; everything below is pure.
    //
    // The warm runs on the SolidWorks UI thread on each document (re)open, so the
    // feature cap below keeps an oversized document from being read eagerly there.
    public static class EagerDocumentWarmPolicy
    {
        public const int MaxEagerWarmFeatures = 1500;

        // False for drawings, and for assemblies when the read is the RAG feature index.
        // documentType is IModelDoc2::GetType (swDocASSEMBLY == 2, swDocDRAWING == 3).
        public static bool SupportsEagerDocumentType(EagerWarmKind kind, int documentType, out string reason)
        {
            // Drawings are refused for every kind of eager read, baseline included.
            if (documentType == 3) // swDocDRAWING
            {
                reason = "document is a drawing; drawing QA uses the dedicated read-only drawing readers, so generic feature-tree warming is deferred.";
                return false;
            }

            // Assemblies stay with on-demand probing for the RAG index read.
            if (documentType == 2 && kind == EagerWarmKind.RagFeatureIndex) // swDocASSEMBLY
            {
                reason = "document is an assembly; recursive feature-tree extraction is deferred to on-demand probing.";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        public static bool ShouldWarm(
            EagerWarmKind kind, int? componentCount, int featureCount, out string reason)
        {
            // A known component count marks an assembly; those stay deferred for the RAG corpus read.
            if (componentCount.HasValue && kind == EagerWarmKind.RagFeatureIndex)
            {
                reason = "document is an assembly; the recursive extraction walks every component's referenced part's full feature tree (cost scales with total sub-part features, not component count) and freezes the UI thread — deferred to on-demand probing.";
                return false;
            }

            // The cap is strict: exactly 1500 features still warm, and 1501 is deferred.
            if (featureCount > MaxEagerWarmFeatures)
            {
                reason = $"document has {featureCount} features (> {MaxEagerWarmFeatures}); " +
                    "an eager on-open read would freeze the UI thread — deferred to on-demand.";
                return false;
            }

            reason = string.Empty;
            return true;
        }
    }
}
