using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

// Places a ModelView by writing IView.Position, then reads it back. The written position is not
// always what the drawing holds afterwards: a projected view stays on its parent's axis, so a
// lateral move can be discarded without an error. A placement is therefore verified against the
// value read back, never against the intended one.
internal static class ViewPositionWriter
{
    /// The view's position that SolidWorks actually holds, read from IView.Position.
    public static bool TryRead(IView view, out double[] position, out string? fault)
    {
        // A position that cannot be read, whether thrown or missing, is reported as a failure with
        // a reason, never as the point that was asked for.
        try {
            // IView.Position is declared as `object`, so it is read with `as` rather than a cast that
            // would throw when the drawing reports no position.
            var raw = view.Position as double[];
            if (raw is not null && raw.Length >= 2)
            {
                // Only X and Y are copied, so any further elements the drawing returns never reach
                // Landed, which indexes just the first two.
                position = [raw[0], raw[1]];
                fault = null;
                return true;
            }
        }
        catch (System.Exception e)
        {
            position = System.Array.Empty<double>();
            fault = e.GetType().Name + ": " + e.Message;
            return false;
        }
        position = System.Array.Empty<double>();
        fault = "SolidWorks reported no position";
        return false;
    }

    /// Sheet positions are in metres and come back through a double, so the intended point is not
    /// reproduced bit for bit; a view counts as landed within half a millimetre on each axis.
    public static bool Landed(double[] actual, double[] target)
        => System.Math.Abs(actual[0] - target[0]) <= 0.0005 && System.Math.Abs(actual[1] - target[1]) <= 0.0005;

    /// Writes a sheet position and confirms what came back, failing by default.
    public static bool Place(IView view, double x, double y, string label,
        string attempt, List<string> warnings)
    {
        // The same array is written and then compared against, so the check measures the value
        // read back against exactly what was asked for.
        var asked = new[] { x, y };
        try { view.Position = asked; }
        catch (System.Exception e)
        {
            warnings.Add($"{label}: {attempt} threw ({e.GetType().Name}: {e.Message}) — the view did not move");
            return false;
        }

        // Reading back after a write that did not throw is still needed, because a refused move
        // raises no error.
        if (!TryRead(view, out var actual, out var fault))
        {
            warnings.Add($"{label}: {attempt} was applied but the view's centre could not be read back " +
                $"({fault}) — whether it landed is unknown");
            return false;
        }
        // Landed allows 0.0005 m per axis, so asking for [0.1, 0.2] and reading [0.1004, 0.2]
        // counts as placed.
        if (Landed(actual, asked)) return true;

        // Reaching this point means the write was accepted but the view sits elsewhere; both
        // points are printed to four decimals in metres.
        warnings.Add($"{label}: {attempt} asked for [{x:0.####},{y:0.####}] m and the view sits at " +
            $"[{actual[0]:0.####},{actual[1]:0.####}] m — SolidWorks holds a projected view on its " +
            $"parent's axis, so the off-axis part of the move was refused without an error");
        return false;
    }
}
