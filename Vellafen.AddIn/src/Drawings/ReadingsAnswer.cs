using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Learning;
using Vellafen.Drawings.Reference.Ddm;

namespace Vellafen.AddIn.Core.Drawings;

/// <remarks>
/// What to offer, and with it <see cref="Readings"/>: what read each drawing where the pass read it, when there is such
/// a reading to hand.
/// </remarks>
internal sealed record ReadingsAnswer(ReadingsOffer Offer, StandardReadings? Readings = null);
