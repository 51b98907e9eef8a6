/*
 * Steps of handling a view frame: read it, restore it, then read it back.
 */
namespace Vellafen.FeatureEngine.Context;

public enum ViewFrameStage { Read, Restore, ReadBack }
