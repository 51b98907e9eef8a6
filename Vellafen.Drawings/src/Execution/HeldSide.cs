namespace Vellafen.Drawings.Execution;

// Which side of a part others hang over. A positioning feature's
// reference is held to its part along one axis of the view plane: the
// side whose neighbour body sits further out along that axis. Stating
// the side as an axis and a sign -- -1 below, 1 above -- never leaves
// "the neighbour is further out" and "the gap is added" open to the two
// mirrored readings that could both dodge it or both not.
internal readonly record struct HeldSide(int Axis, int Sign)
{
    // The side `box` is held to by the part whose vector boxes are
    // `otherBox`, measured along `freeAxis`; null when the free axis is
    // neither X nor Y, or when the two are centred alike.
    public static HeldSide? Between(
        double[] box,
        double[] otherBox,
        ViewPlacementSolver.FreeAxis freeAxis)
    {
        // Boxes are laid out as [minX, minY, maxX, maxY]. Axis 0 or 1 indexes the near edge, and
        // that index plus 2 the far edge.
        int? decidingAxis = freeAxis switch
        {
            ViewPlacementSolver.FreeAxis.X => 0,
            ViewPlacementSolver.FreeAxis.Y => 1,
            _ => null,
        };
        if (decidingAxis is not int axis)
            return null;

        // For example, box X 0..10 has centre 5 and the other box 20..40 has centre 30, so the
        // sign is -1 (below).
        int sign = Math.Sign(Centre(box, axis) - Centre(otherBox, axis));
        // Equal centres give no side to shift towards.
        return sign is 0 ? null : new HeldSide(axis, sign);
    }

    // Whether the part whose vector boxes are `otherBox` is this side's
    // neighbour.
    public bool HeldBy(double[] box, double[] otherBox)
        => Math.Sign(Centre(box, Axis) - Centre(otherBox, Axis)) == Sign;

    // The shift along this side's axis that puts `box` a whole gap
    // clear of `otherBox`.
    public double ClearingShift(double[] box, double[] otherBox, double gap)
        => Sign >= 0
            ? otherBox[Axis + 2] + gap - box[Axis]
            : otherBox[Axis] - gap - box[Axis + 2];

    /// <summary>
    /// The midpoint of the near and far edges; 20 and 40 give 30.
    /// </summary>
    private static double Centre(double[] box, int axis)
        => (box[axis] + box[axis + 2]) / 2;
}
