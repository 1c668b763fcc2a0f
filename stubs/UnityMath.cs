// Stand-in for Unity's math types (UnityEngine), with the math done for real.
using System;

namespace UnityEngine;

public record struct Vector2(float x, float y)
{
    public static Vector2 zero => new Vector2(0, 0);
    public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
    public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
}

public record struct Vector2Int(int x, int y);

public record struct Vector3(float x, float y, float z)
{
    public static Vector3 zero => new Vector3(0, 0, 0);
    public static Vector3 one => new Vector3(1, 1, 1);
    public static Vector3 up => new Vector3(0, 1, 0);
    public static Vector3 forward => new Vector3(0, 0, 1);
    public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
    /// <summary>
    /// Only an exact zero gives zero here; Unity returns zero below a magnitude of 1e-5.
    /// </summary>
    public Vector3 normalized => magnitude > 0 ? this * (1 / magnitude) : zero;
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Cross(Vector3 a, Vector3 b) =>
        new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public record struct Quaternion(float x, float y, float z, float w)
{
    public static Quaternion identity => new Quaternion(0, 0, 0, 1);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
        return new Vector3(r.x, r.y, r.z);
    }

    public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        var half = angle * Mathf.Deg2Rad / 2;
        var a = axis.normalized * MathF.Sin(half);
        return new Quaternion(a.x, a.y, a.z, MathF.Cos(half));
    }

    // Unity applies Z, then X, then Y.
    public static Quaternion Euler(float x, float y, float z) =>
        AngleAxis(y, Vector3.up) * AngleAxis(x, new Vector3(1, 0, 0)) * AngleAxis(z, Vector3.forward);

    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        // The rotation whose matrix has the columns r, u and f.
        var f = forward.normalized;
        var r = Vector3.Cross(upwards, f).normalized;
        var u = Vector3.Cross(f, r);
        float Part(float d) => MathF.Sqrt(MathF.Max(0, 1 + d)) / 2;
        return new Quaternion(MathF.CopySign(Part(r.x - u.y - f.z), u.z - f.y), MathF.CopySign(Part(u.y - r.x - f.z), f.x - r.z),
            MathF.CopySign(Part(f.z - r.x - u.y), r.y - u.x), Part(r.x + u.y + f.z));
    }

    public override string ToString() => $"({x:F2}, {y:F2}, {z:F2}, {w:F2})";
}

public record struct Rect(float x, float y, float width, float height)
{
    public float xMin => x;
    public float xMax => x + width;
    public float yMin => y;
    public float yMax => y + height;
}

public record struct RectInt(int x, int y, int width, int height);

public struct Matrix4x4
{
    /// <summary>
    /// Copies share this array once it is set, so a write shows in all of them; Unity's matrix is a
    /// plain value.
    /// </summary>
    private float[] values;
    public float this[int row, int column]
    {
        get => values == null ? 0 : values[row * 4 + column];
        set => (values ??= new float[16])[row * 4 + column] = value;
    }
}

public static class Mathf
{
    public const float Deg2Rad = MathF.PI / 180f;
    public const float Rad2Deg = 180f / MathF.PI;
    public static float Tan(float f) => MathF.Tan(f);
    public static float Atan(float f) => MathF.Atan(f);
    public static float InverseLerp(float a, float b, float value) => a != b ? Math.Clamp((value - a) / (b - a), 0f, 1f) : 0f;
}
