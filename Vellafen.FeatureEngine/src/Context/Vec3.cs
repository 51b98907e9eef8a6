/*
 * An immutable three-component vector for model-space points and directions. It provides length,
 * normalization, dot and cross products, distance, and component-wise operators. Every operation
 * returns a new value, so instances can be passed around without any shared state.
 */
namespace Vellafen.FeatureEngine.Context;

/// <summary>A point or direction in model space, in metres for points.</summary>
public readonly record struct Vec3(double X, double Y, double Z)
{
    public static Vec3 Zero => new(0, 0, 0);

    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>The unit vector along this one; a zero vector stays zero.</summary>
    public Vec3 Normalized()
    {
        var length = Length;
        // A vector shorter than 1e-15 is returned unchanged rather than divided, so a zero vector
        // normalizes to zero instead of to NaN components.
        return length < 1e-15 ? this : new Vec3(X / length, Y / length, Z / length);
    }

    public double Dot(Vec3 other) => X * other.X + Y * other.Y + Z * other.Z;

    public Vec3 Cross(Vec3 other) =>
        new(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);

    public double DistanceTo(Vec3 other) => (this - other).Length;

    public static Vec3 operator +(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vec3 operator -(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vec3 operator -(Vec3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vec3 operator *(Vec3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vec3 operator *(double s, Vec3 a) => a * s;
    public static Vec3 operator /(Vec3 a, double s) => new(a.X / s, a.Y / s, a.Z / s);
}
