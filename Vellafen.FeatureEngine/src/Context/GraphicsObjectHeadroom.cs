using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Vellafen.FeatureEngine.Context
{
    /// <summary>
    /// One of the two graphics-object tables a Windows process owns: the one the
    /// graphics device interface and its bitmaps, pens, and brushes occupy
    /// (<c>GR_GDIOBJECTS</c>) and the one windows, cursors, and icons occupy
    /// (<c>GR_USEROBJECTS</c>).
    /// </summary>
    public readonly record struct GraphicsObjectUse(GraphicsObjectKind Kind, int InUse, int Quota)
    {
        /// <summary>
        /// Graphics objects held back of the quota, as a share of it.
        /// </summary>
        /// <remarks>
        /// SolidWorks creates graphics objects of its own that VELLAFEN never asks for
        /// and cannot guard, so a request is refused before the table is actually full.
        /// </remarks>
        public const double ReservedShareOfQuota = 0.10;

        /// <summary>The reserve, in objects.</summary>
        public int Reserve => (int)Math.Ceiling(Quota * ReservedShareOfQuota);

        /// <summary>Whether <see cref="InUse"/> has reached the point at which an ordinary request may no longer be granted.</summary>
        public bool ReachesReserve => InUse >= Quota - Reserve;

        /// <summary>The short name of the table.</summary>
        public string Label => Kind != default ? "USER" : "GDI";
    }

    /// <summary>
    /// The use of both graphics-object tables of one process, together.
    /// </summary>
    public sealed record GraphicsObjectCounts(
        GraphicsObjectUse Gdi,
        GraphicsObjectUse User)
    {
        /// <summary>The first table that has reached its reserve, <c>GDI</c> before <c>USER</c>; <c>null</c> where neither has.</summary>
        public GraphicsObjectUse? Short => Gdi.ReachesReserve ? Gdi
            : User.ReachesReserve ? User
            : null;
    }

    /// <summary>
    /// SolidWorks was stopped because the Windows graphics-object table it draws on
    /// had reached its reserve, and VELLAFEN saw it coming before SolidWorks failed.
    /// </summary>
    public sealed class SolidWorksOutOfGraphicsObjectsException : SolidWorksStopException
    {
        /// <summary>
        /// A new refusal starts with no unfinished work; After adds that later.
        /// </summary>
        public SolidWorksOutOfGraphicsObjectsException(string before, GraphicsObjectUse use)
            : this(Describe(before, use), use, null)
        {
        }

        private SolidWorksOutOfGraphicsObjectsException(string message, GraphicsObjectUse use, string unfinished)
            : base(message, unfinished)
        {
            // Use is kept so that After can build the follow-up exception for the same table
            // without counting again.
            Use = use;
        }

        /// <summary>The table that ran out.</summary>
        public GraphicsObjectUse Use { get; }

        /// <inheritdoc />
        public override SolidWorksStopException After(string unfinished) =>
            new SolidWorksOutOfGraphicsObjectsException(MessageAfter(unfinished), Use, UnfinishedAfter(unfinished));

        /// <summary>
        /// The invariant culture keeps the counts free of locale grouping. With the default quota
        /// of 10000 the reserve is 1000, so the message first appears at 9000 objects in use.
        /// </summary>
        private static string Describe(string before, GraphicsObjectUse use) =>
            string.Create(CultureInfo.InvariantCulture,
                $"SolidWorks holds {use.InUse} of the {use.Quota} Windows {use.Label} objects a " +
                $"program may hold, so VELLAFEN stopped before {before} rather than let SolidWorks " +
                $"fail; save your work and restart SolidWorks.");
    }

    /// <summary>
    /// Reads how much of a Windows process's graphics-object allowance it has used, and
    /// says which table has reached its reserve before a request is sent.
    /// </summary>
    public sealed class GraphicsObjectHeadroom
    {
        /// <summary>The key the per-process quotas are recorded under.</summary>
        private const string QuotaKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows";

        /// <summary>
        /// These value names must match what Windows records under QuotaKey. A misspelling would
        /// silently fall back to the default.
        /// </summary>
        private const string GdiQuotaValue = "GDIProcessHandleQuota";
        private const string UserQuotaValue = "USERProcessHandleQuota";

        /// <summary>What the key holds where an administrator has not set it.</summary>
        private const int WindowsDefaultQuota = 10000;

        /// <summary>Win32 <c>GR_GDIOBJECTS</c>.</summary>
        private const uint GdiObjectsInUse = 0;

        /// <summary>Win32 <c>GR_USEROBJECTS</c>.</summary>
        private const uint UserObjectsInUse = 1;

        private readonly Func<GraphicsObjectCounts> _count;

        /// <summary>
        /// This process's headroom, counted through Win32.
        /// </summary>
        public static GraphicsObjectHeadroom OfThisProcess { get; } = new(CountThisProcess);

        /// <summary>
        /// The quota is read from the registry once per process and then cached. A change an
        /// administrator makes takes effect only after this process restarts.
        /// </summary>
        private static readonly Lazy<int> GdiQuota = new(() => QuotaOf(GdiQuotaValue));

        /// <summary>
        /// This is cached like the GDI quota, and it is read independently of it, on first use.
        /// </summary>
        private static readonly Lazy<int> UserQuota = new(() => QuotaOf(UserQuotaValue));

        /// <summary>
        /// Creates headroom that counts through <paramref name="count"/>;
        /// <see cref="OfThisProcess"/> counts this process.
        /// </summary>
        public GraphicsObjectHeadroom(Func<GraphicsObjectCounts> count)
        {
            // A null counter is rejected here rather than failing later inside Refusal.
            _count = count ?? throw new ArgumentNullException(nameof(count));
        }

        /// <summary>
        /// The refusal to go on before <paramref name="before"/>, naming the table that
        /// reached its reserve; <c>null</c> where neither table has.
        /// </summary>
        public SolidWorksOutOfGraphicsObjectsException? Refusal(string before)
        {
            // The before text is placed in the user-facing message, so a blank value would leave
            // the sentence without an object.
            ArgumentException.ThrowIfNullOrWhiteSpace(before);

            // The counter runs on every call, so each check sees current use. Where both tables
            // have reached their reserve, only GDI is reported.
            if (_count().Short is not { } use)
            {
                return null;
            }

            // The exception is returned, not thrown, so a caller with work to unwind can finish
            // that first and then throw it or attach more context with After.
            return new(before, use);
        }

        /// <summary>As <see cref="Refusal"/>, but throws what it finds -- for a step that has nothing to unwind.</summary>
        public void Require(string before)
        {
            // Require shares Refusal's check, so the two never disagree about when to stop.
            if (Refusal(before) is { } refusal)
            {
                throw refusal;
            }
        }

        /// <summary>Both tables' use, counted through Win32.</summary>
        /// <remarks>
        /// <c>GetGuiResources</c> is given <c>GetCurrentProcess</c>'s pseudo-handle.
        /// </remarks>
        private static GraphicsObjectCounts CountThisProcess()
        {
            // A pseudo-handle needs no CloseHandle, so nothing has to be released after counting.
            var process = GetCurrentProcess();

            return new(
                new GraphicsObjectUse(
                    GraphicsObjectKind.Gdi, (int)GetGuiResources(process, GdiObjectsInUse), GdiQuota.Value),
                new GraphicsObjectUse(
                    GraphicsObjectKind.User, (int)GetGuiResources(process, UserObjectsInUse), UserQuota.Value));
        }

        /// <summary>The quota a machine records under <paramref name="value"/>, or the Windows default where it records none.</summary>
        private static int QuotaOf(string value)
        {
            using var key = Registry.LocalMachine.OpenSubKey(QuotaKey);
            // Only a positive DWORD, which the registry returns as an int, is taken as the quota.
            // A missing key, a missing value, a string or a zero falls back to 10000, so the
            // reserve is never computed against a quota of zero.
            return key?.GetValue(value) is int quota and > 0 ? quota : WindowsDefaultQuota;
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("user32.dll")]
        private static extern uint GetGuiResources(IntPtr process, uint flags);
    }
}
