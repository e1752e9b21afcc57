// Stand-in for the game's vectors and turns on doubles (global namespace), with what the mod uses
// of them.
using System;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x; this.y = y; this.z = z;
    }

    public static Vector3d zero => new Vector3d(0, 0, 0);
    public static Vector3d right => new Vector3d(1, 0, 0);
    public static Vector3d up => new Vector3d(0, 1, 0);
    public static Vector3d forward => new Vector3d(0, 0, 1);

    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator *(double d, Vector3d a) => a * d;
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);

    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
    public static explicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);

    public override string ToString() => "(" + x.ToString("F2") + ", " + y.ToString("F2") + ", " + z.ToString("F2") + ")";
}

public struct QuaternionD
{
    public double x, y, z, w;

    public QuaternionD(double x, double y, double z, double w)
    {
        this.x = x; this.y = y; this.z = z; this.w = w;
    }

    public static QuaternionD identity => new QuaternionD(0, 0, 0, 1);

    public static QuaternionD Inverse(QuaternionD q)
    {
        double n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        return new QuaternionD(-q.x / n, -q.y / n, -q.z / n, q.w / n);
    }

    public static QuaternionD operator *(QuaternionD a, QuaternionD b) => new QuaternionD(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3d operator *(QuaternionD q, Vector3d v)
    {
        // v + 2w(u x v) + 2u x (u x v), u the turn's vector part
        Vector3d u = new Vector3d(q.x, q.y, q.z);
        Vector3d t = 2 * Cross(u, v);
        return v + q.w * t + Cross(u, t);
    }

    static Vector3d Cross(Vector3d a, Vector3d b) =>
        new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static implicit operator QuaternionD(Quaternion q) => new QuaternionD(q.x, q.y, q.z, q.w);
}
