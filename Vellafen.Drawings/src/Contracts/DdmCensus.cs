using System;
using System.Collections.Generic;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Contracts;

/// <summary>One row of the census table: an element family, its readable plural, and how to take its members from the classified read.
/// This is the only place a family's plural is spelled. G-Lines: a family is encoded once; the table of families is the census contract.</summary>
public sealed record CensusFamily(DdmElementKind Kind, string Plural, Func<DdmAnnotationFamilies, IEnumerable<CensusMember>> Members);

/// <summary>One element the read's lists name and the SDK answers for: the handle to its COM element, and the occurrences the list
/// names it at. The table's mark links the lists that point at it to this list — never the general identity join, which would split
/// the GTol's decomposition members into flat sheet elements whose own identity is unknowable once detached (the pinned scratch
/// probe's ∂ symbol: `GTol/SymbolicDefaultCreated{N=1}` only). Counting is repetition and never drives discovery; an element the
/// lists name no second time appears once.</summary>
public sealed record CensusMember(IViewOwned Annotation, int Count);
