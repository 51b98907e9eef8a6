using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

using Vellafen.FeatureEngine.Base;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// One dimension currently standing on a view — the unit of the relocation sweep's single read.
/// </summary>
/// <remarks>
/// <para>
/// The sweep enumerates every display dimension <i>once</i> and lets each pass (the diameter re-home,
/// then the span re-home) work on the list <i>it</i> was handed. Before this record the
/// span rule re-enumerated the view itself, and read the name / value / claim off a <c>Dimension</c>
/// <c>COM</c> object it never released. The enumeration now happens once, in
/// <see cref="ViewDimensionReadBack.Of"/>, and every field a pass or a diagnostic needs travels here.
/// </para>
/// <para>
/// <b>Why the value is captured up front.</b> A <c>Dimension</c> value is loose inside the view's COM
/// container, so it is readable only while the view is live — across the view's dispose it throws and
/// would be swallowed into a zero. Reading it inside the pass keeps
/// it on the live side of the dispose.
/// </para>
/// </remarks>
/// <param name="Name">The dimension's full model-space name (<c>D1@Sketch1@Part.Part</c>).</param>
/// <param name="ValueMm">The dimension's value in millimetres.</param>
/// <param name="Annotation">
/// The dimension's wrapping <b>annotation</b>, resolved once up front. It is what the receiver writes
/// a move through. Held here because — exactly like <see cref="ValueMm"/> — an annotation is a loose
/// object the call truncation can swallow unread.
/// </param>
/// <param name="Claim">How the dimension's value stands against the view's own circumscribed extent.</param>
/// <param name="Type">
/// The dimension's SolidWorks type, or <see langword="null"/> when the call could not be read. Classifies
/// a <b>location</b> dimension — a hole centre, or a coordinate drawn <i>at</i> its vertex — apart from a
/// size: a pin-pattern span, or the section view's 5 mm cut height, is a size and belongs on the view's
/// layer. Like <see cref="ValueMm"/> this is read up front and held here, so the truncation that swallows
/// a call across the view's dispose cannot turn a read of the model's reply into
/// an error the enumeration then loses.
/// </param>
internal readonly record struct DimensionOnView(
    string Name, double ValueMm, IAnnotation? Annotation, ExtentClaim Claim, swDimensionType_e? Type)
{
    /// <summary>Whether the dimension is a diameter — a <c>dia</c>-suffixed symbol or a diameter driver.</summary>
    public bool StatesADiameter => ExtentClaimant.StatesADiameter(Type);

    /// <summary>Whether the dimension measures a diameter — the <c>dia</c> suffix alone, which a radius carries too.</summary>
    public bool MeasuresADiameter => ExtentClaimant.MeasuresADiameter(Type);

    /// <summary>Whether the dimension measures a radius.</summary>
    public bool MeasuresARadius => ExtentClaimant.MeasuresARadius(Type);
}
