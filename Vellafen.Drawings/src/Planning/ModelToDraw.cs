using System;
using System.Collections.Generic;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Planning;

/// <summary>The model a drawing will draw.</summary>
public sealed record ModelToDraw(string PartTypeGuess, string FileName, IReadOnlyList<string> Evidence,
   ReferenceHint Hint, Func<IEnumerable<DrawingDocumentModel>> StoredReferences);
