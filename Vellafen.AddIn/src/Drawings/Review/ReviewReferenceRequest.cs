using System;

using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Replica;
using Vellafen.Drawings.Session;

namespace Vellafen.AddIn.Core.Drawings.Review;

/// <summary>What reviewing ran off, for the record of it.</summary>
internal sealed record ReviewReferenceRequest(
    ReferencePrecedent? Precedent,
    StoredReplica? Drawn,
    DrawingChatScope Chat,
    ReviewStandard? Standard,
    string ModelFileName,
    Func<PartTypeDecision?> TypeTheModel,
    string ReviewedSheet,
    string DrawnAs);
