using System.Collections.Generic;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Planning;

/// <summary>
///   The standard each request is planned against.
/// </summary>
public sealed record ActiveStandardReferences(string StandardId, CompanyDrawingStandard Learned,
   IReadOnlyList<PartTypeReadiness> ByPartType, string Family);
