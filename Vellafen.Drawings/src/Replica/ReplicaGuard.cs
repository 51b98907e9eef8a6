using System;
using System.Runtime.InteropServices;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;

namespace Vellafen.Drawings.Replica;

/// <summary>
/// Runs one replica step's COM calls and turns the expected failures of one element into a
/// recorded miss so the next element still runs.
///
/// <para>
/// The failures absorbed are COM hresults surfacing as <see cref="COMException"/>, and
/// <see cref="InvalidCastException"/>, <see cref="ArgumentException"/>,
/// <see cref="InvalidOperationException"/> and <see cref="NullReferenceException"/>. Anything
/// else stays fatal.
/// </para>
/// </summary>
internal static class ReplicaGuard
{
    /// <summary>
    /// Runs a step, absorbing and recording the expected failures; a failure's record carries what
    /// <paramref name="takeBack"/> reports having taken back.
    /// </summary>
    public static void Run(ReplicaContext context, string phase, string element, Action replicate,
        Func<string> takeBack)
    {
        // Only the absorbed exception types are recorded as misses; any other propagates and ends
        // the replica.
        try
        {
            replicate();
        }
        catch (Exception ex) when (Absorbed(ex))
        {
            // The take-back report is run only on failure, after the work has already stopped.
            context.Log.Missed(phase, element, Failure(ex) + takeBack());
        }
    }

    /// <summary>
    /// Draws one replica element, first entering the sheet the reference had it on where it names
    /// one (<see cref="ReplicaElement.Sheet"/>). An expected failure is recorded as a miss rather
    /// than ending the replica.
    /// </summary>
    public static void Draw(ReplicaContext context, ReplicaElement element)
    {
        context.Log.Prints(element.Phase, element.Name, element.Printed);
        if (element.Sheet is { } sheet)
        {
            DrawOn(context, sheet, element);
        }
        else
        {
            Run(context, element.Phase, element.Name, () => element.Build(context));
        }
    }

    /// <summary>
    /// Enters the element's sheet, reads what stands there as the element's start and builds it.
    /// On an expected failure the element's own work is taken back, its log lines since it began
    /// are retracted, and it is recorded as missed.
    /// </summary>
    private static void DrawOn(ReplicaContext context, DdmSheet sheet, ReplicaElement element)
    {
        // The log's step count is taken before anything runs, so a failure can retract exactly the
        // lines this element added.
        int steps = context.Log.Steps.Count;
        try
        {
            ReplicaSheet.Enter(context, sheet);
            // The start reading is what the element's take-back compares against; entering the
            // sheet must come first so that this reads the right sheet.
            context.ElementStart = SheetAnnotations.Read(context);
            element.Build(context);
        }
        catch (Exception ex) when (Absorbed(ex))
        {
            string problem = Failure(ex);
            // Take-back comes before the log is retracted and the miss is recorded, so the miss
            // carries what was undone.
            string takenBack = context.TakeBackThisElement();
            context.Log.Retract(steps, $"its step failed before it finished ({problem})");
            context.Log.Missed(element.Phase, element.Name, problem + takenBack);
        }
        finally
        {
            // Cleared on every path, so the next element never sees this element's start.
            context.ElementStart = null;
        }
    }

    /// <summary>Runs a step, absorbing and recording the expected failures, with nothing to take back.</summary>
    public static void Run(ReplicaContext context, string phase, string element, Action replicate)
        => Run(context, phase, element, replicate, () => "");

    /// <summary>
    /// Runs a check on the sheet it names; any failure is handed to <paramref name="unverified"/>
    /// instead of being thrown.
    /// </summary>
    public static void Check(ReplicaContext context, ReplicaElement check, Action<string> unverified)
    {
        try
        {
            if (check.Sheet is { } sheet)
            {
                ReplicaSheet.Enter(context, sheet);
            }
            check.Build(context);
        }
        catch (Exception ex)
        {
            unverified(Failure(ex));
        }
    }

    private static bool Absorbed(Exception ex)
        => ex is COMException or InvalidCastException or ArgumentException
            or InvalidOperationException or NullReferenceException;

    private static string Failure(Exception ex) => $"{ex.GetType().Name}: {ex.Message}";
}
