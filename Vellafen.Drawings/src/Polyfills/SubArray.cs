// RuntimeHelpers.GetSubArray, which the compiler needs to slice an array with a range (array[1..]) and which net48,
// the Polyfill package and the served packages lack. Polyfill's Range is internal to each assembly, so this member
// lives in the assembly that slices arrays, not in the FeatureEngine.
namespace System.Runtime.CompilerServices
{
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var slice = new T[length];
            Array.Copy(array, offset, slice, 0, length);
            return slice;
        }
    }
}
