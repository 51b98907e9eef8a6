/*
 * Boss flavour of the shared revolve executor; all behaviour comes from the base class, selected
 * by RevolveVariant.Boss.
 */
using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.RevolveBase;

public sealed class RevolveBaseExecutor : RevolveExecutor
{
    public RevolveBaseExecutor() : base(RevolveVariant.Boss) { }
}
