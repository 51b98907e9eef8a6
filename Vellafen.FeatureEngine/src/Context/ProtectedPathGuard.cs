using System;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context
{
    /// <summary>
    /// The single seam that consults <see cref="IProtectedPathAuthority"/>.
    ///
    /// <para>Tools that reach a document pass through here, so the wording and the reason for a refusal are
    /// decided in exactly one place.</para>
    ///
    /// <para>It holds no per-path strategy of its own: delegating is the interface's whole reason for
    /// existing. An authority that has not been installed allows everything and changes no behaviour, which
    /// is the point of an armable gate.</para>
    /// </summary>
    public static class ProtectedPathGuard
    {
        /// <summary>
        /// One lock guards the single authority slot, so Install, Evaluate and the disposal of a
        /// scope never see a half-swapped reference.
        /// </summary>
        private static readonly object Gate = new();
        private static IProtectedPathAuthority? _authority;

        /// <summary>Whether an authority is currently installed. Diagnostic only — never used to relax a check.</summary>
        public static bool IsArmed { get { lock (Gate) return _authority is not null; } }

        /// <summary>
        /// Install <paramref name="authority"/> until the returned scope is disposed. Disposing the scope
        /// clears the authority only if it is still the one this scope installed.
        /// </summary>
        public static IDisposable Install(IProtectedPathAuthority authority)
        {
            // A null authority would read as "not armed" and allow everything, so it is rejected
            // here instead of quietly disarming the gate.
            if (authority is null) throw new ArgumentNullException(nameof(authority));
            // A later Install replaces the current authority outright. Scopes do not stack:
            // disposing the later scope leaves no authority at all, it does not restore the
            // earlier one.
            lock (Gate) _authority = authority;
            return new Installation(authority);
        }

        /// <summary>What the armed authority says about a bare target. Absent means it allows it.</summary>
        public static ProtectedPathVerdict Evaluate(ProtectedPathTarget target)
        {
            IProtectedPathAuthority? authority;
            // Take a snapshot under the lock and call the authority outside it, so a slow or
            // re-entrant authority cannot hold up Install or Dispose.
            lock (Gate) { authority = _authority; }
            return authority is { } a ? a.Evaluate(target) : ProtectedPathVerdict.Allowed;
        }

        /// <summary>
        /// What the armed authority says about an open document, resolved by its own path rather than
        /// handed over by a caller.
        /// </summary>
        public static ProtectedPathVerdict EvaluateDocument(IModelDoc2? doc)
            => Evaluate(TargetOf(doc));

        /// <summary>What the armed authority says about a path that is not for opening — an export destination.</summary>
        public static ProtectedPathVerdict EvaluatePath(string? path) => Evaluate(ProtectedPathTarget.At(path));

        /// <summary>
        /// The refusal owed for <paramref name="doc"/>, or <c>null</c> when none is due. Phrased by
        /// <see cref="ProtectedPathRefusal"/>.
        /// </summary>
        public static string? RefusalForDocument(IModelDoc2? doc, ProtectedPathStance stance = ProtectedPathStance.FailClosed)
        {
            // The target is computed once and used for both the verdict and the message path, so
            // the refusal names exactly the path that was judged.
            ProtectedPathTarget target = TargetOf(doc);
            return RefusalOf(Evaluate(target), target.Path, stance);
        }

        /// <summary>The refusal owed for a path, measured the same way a document's own path is.</summary>
        public static string? RefusalForPath(string? path, ProtectedPathStance stance = ProtectedPathStance.FailClosed)
            => RefusalOf(EvaluatePath(path), path ?? "", stance);

        /// <summary>
        /// The stance decides whether this verdict refuses, so the same verdict can refuse under
        /// FailClosed and pass under a looser stance.
        /// </summary>
        private static string? RefusalOf(ProtectedPathVerdict verdict, string path, ProtectedPathStance stance)
            => verdict.RefusesUnder(stance) ? ProtectedPathRefusal.Message(verdict, path) : null;

        /// <summary>
        /// Whether the armed stance refuses a target it cannot name. A caller that has nothing to hand over
        /// uses this rather than fabricating a path to pass: a fabricated path is simply "not protected",
        /// which is the answer a guard exists to not give.
        /// </summary>
        public static bool RefusesADocumentItCannotName()
            => Evaluate(ProtectedPathTarget.Unreadable).Refuses;

        /// <summary>The explanation of a path's verdict. For a wording that says why a path was or was not opened.</summary>
        public static string ExplainForPath(string? path) => ProtectedPathRefusal.Explain(EvaluatePath(path), path ?? "");

        /// <summary>The explanation of an open document's verdict.</summary>
        public static string ExplainForDocument(IModelDoc2? doc)
        {
            ProtectedPathTarget target = TargetOf(doc);
            return ProtectedPathRefusal.Explain(Evaluate(target), target.Path);
        }

        // ─── Components ──────────────────────────────────────────────────────────────────────────────

        /// <summary>The target a <see cref="IComponent2"/>'s own path lets the guard judge.</summary>
        public static ProtectedPathTarget ComponentTargetOf(IComponent2? component)
        {
            // A null component becomes an empty path, not Unreadable, so the authority judges "no
            // path" differently from "path could not be read".
            if (component is null) return ProtectedPathTarget.At("");
            try { return ProtectedPathTarget.At(component.GetPathName()); }
            catch (Exception) { return ProtectedPathTarget.Unreadable; }
        }

        /// <summary>
        /// The reason a component must be refused, or <c>null</c> when the authority owes it nothing. Only
        /// consulted when the armed stance refuses a target it cannot name.
        /// </summary>
        public static string? RefusalForComponent(IComponent2? component)
        {
            // Components are checked only when the armed stance refuses unnamed targets. Under any
            // other stance a component never refuses, whatever its path.
            if (!RefusesADocumentItCannotName()) return null;
            ProtectedPathTarget target = ComponentTargetOf(component);
            ProtectedPathVerdict verdict = Evaluate(target);
            return verdict.Refuses ? ProtectedPathRefusal.Message(verdict, target.Path) : null;
        }

        /// <summary>The same answer for a child addressed by its document-tree path rather than an object.</summary>
        public static string? RefusalForComponent(IModelDoc2? assemblyDoc, string componentPath)
        {
            // With no assembly or a blank path there is nothing to match, so no refusal is given;
            // this check runs before the authority is even consulted.
            if (assemblyDoc is null || string.IsNullOrWhiteSpace(componentPath)) return null;
            if (!RefusesADocumentItCannotName()) return null;
            // If the match finds no component, this passes null, which becomes an empty path and
            // is judged as such.
            return RefusalForComponent(AssemblyComponentResolver.Match(assemblyDoc, null, componentPath, null).Component);
        }

        /// <summary>
        /// The refusal for the document the session is actually driving, or <c>null</c> where none is due.
        /// The active document is read from the authority rather than from the request.
        /// </summary>
        public static string? RefusalForActiveDocument()
        {
            // Capture ONCE, under the lock, and evaluate that same instance: reading `_authority` twice would
            // let a concurrent Install/disarm point the refusal and its reason at two different authorities.
            IProtectedPathAuthority? authority;
            lock (Gate) { authority = _authority; }
            if (authority is null) return null;
            // The active document comes from the authority itself, so a request cannot point the
            // check at some other file.
            ProtectedPathTarget target = authority.ActiveDocument();
            ProtectedPathVerdict verdict = authority.Evaluate(target);
            return verdict.Refuses ? ProtectedPathRefusal.Message(verdict, target.Path) : null;
        }

        /// <summary>The active document's own path as the authority reads it — for naming what was refused.</summary>
        public static string? ActiveDocumentPath()
        {
            // The same single capture as RefusalForActiveDocument — one read, not two, and under the lock.
            IProtectedPathAuthority? authority;
            lock (Gate) { authority = _authority; }
            return authority?.ActiveDocument().Path;
        }

        /// <summary>
        /// The authority's measurement of <paramref name="doc"/> — the one place an open document is turned
        /// into a <see cref="ProtectedPathTarget"/>, so every tool measures it the same way.
        /// </summary>
        public static ProtectedPathTarget TargetOf(IModelDoc2? doc)
        {
            if (doc is null) return ProtectedPathTarget.At("");
            // A throwing GetPathName is reported as Unreadable rather than as an empty path, so a
            // stance that refuses unnamed targets still refuses it.
            try { return ProtectedPathTarget.At(doc.GetPathName()); }
            catch (Exception) { return ProtectedPathTarget.Unreadable; }
        }

        private sealed class Installation : IDisposable
        {
            private readonly IProtectedPathAuthority _installed;
            /// <summary>
            /// Makes a second Dispose a no-op. The flag is set outside the lock, so two concurrent
            /// Dispose calls can both get past it, but the reference check below keeps that
            /// harmless.
            /// </summary>
            private bool _disposed;

            internal Installation(IProtectedPathAuthority installed) => _installed = installed;

            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                lock (Gate)
                {
                    // Only release what this scope installed — never a later scope's authority.
                    if (ReferenceEquals(_authority, _installed)) _authority = null;
                }
            }
        }
    }
}
