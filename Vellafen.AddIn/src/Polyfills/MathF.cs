// net48 has no System.MathF: the single-precision members the add-in calls, over System.Math.
namespace System;

internal static class MathF
{
    public static float Sqrt(float x) => (float)Math.Sqrt(x);
}
