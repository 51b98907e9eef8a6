/*
 * Two selection steps: reading the selection, and putting it back.
 */
namespace Vellafen.FeatureEngine.Context;

public enum SelectionStage
{
    Read,
    PutBack
}
