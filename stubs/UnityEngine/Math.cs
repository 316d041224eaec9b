// Stand-in for Unity's math types (vectors, quaternions, colours, curves, Mathf, Random). Not Unity:
// plain C# with only the members the project's scripts and the start call.
using System;
using System.Globalization;

namespace UnityEngine
{
  public struct Vector2
  {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 one => new Vector2(1, 1);
    public static Vector2 right => new Vector2(1, 0);
    public static Vector2 up => new Vector2(0, 1);
    public static Vector2 operator *(Vector2 v, float f) => new Vector2(v.x * f, v.y * f);
    public static implicit operator Vector4(Vector2 v) => new Vector4(v.x, v.y, 0, 0);
  }

  public struct Vector4
  {
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
  }

  public struct Vector3
  {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

    public static Vector3 zero => new Vector3(0, 0, 0);
    public static Vector3 up => new Vector3(0, 1, 0);
    public static Vector3 down => new Vector3(0, -1, 0);
    public static Vector3 right => new Vector3(1, 0, 0);
    public static Vector3 forward => new Vector3(0, 0, 1);
    public static Vector3 back => new Vector3(0, 0, -1);

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized { get { var m = magnitude; return m > 1e-5f ? this / m : zero; } }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.x * f, a.y * f, a.z * f);
    public static Vector3 operator *(float f, Vector3 a) => a * f;
    public static Vector3 operator /(Vector3 a, float f) => new Vector3(a.x / f, a.y / f, a.z / f);

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

    /// <summary>Critically damped spring toward target over about smoothTime seconds of Time.deltaTime.</summary>
    public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime)
    {
      var omega = 2 / MathF.Max(smoothTime, 1e-4f);
      var k = omega * Time.deltaTime;
      var decay = 1 / (1 + k + 0.48f * k * k + 0.235f * k * k * k);
      var change = current - target;
      var temp = (currentVelocity + omega * change) * Time.deltaTime;
      currentVelocity = (currentVelocity - omega * temp) * decay;
      return target + (change + temp) * decay;
    }

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
  }

  public struct Quaternion
  {
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new Quaternion(0, 0, 0, 1);

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
      var half = angle * Mathf.Deg2Rad / 2;
      var v = axis.normalized * MathF.Sin(half);
      return new Quaternion(v.x, v.y, v.z, MathF.Cos(half));
    }

    /// <summary>Rotates z degrees about z, then x about x, then y about y.</summary>
    public static Quaternion Euler(float x, float y, float z) =>
      AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

    public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
      a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
      a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
      a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
      a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
      var u = new Vector3(q.x, q.y, q.z);
      var t = 2 * Vector3.Cross(u, v);
      return v + q.w * t + Vector3.Cross(u, t);
    }

    public static Quaternion LookRotation(Vector3 forward, Vector3 up)
    {
      var f = forward.normalized;
      var r = Vector3.Cross(up, f).normalized;
      if (r.sqrMagnitude == 0) r = Vector3.right;
      var u = Vector3.Cross(f, r);
      // Columns r, u, f of the rotation matrix, turned into a quaternion.
      float trace = r.x + u.y + f.z, s;
      if (trace > 0)
      {
        s = MathF.Sqrt(trace + 1) * 2;
        return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4);
      }
      if (r.x > u.y && r.x > f.z)
      {
        s = MathF.Sqrt(1 + r.x - u.y - f.z) * 2;
        return new Quaternion(s / 4, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
      }
      if (u.y > f.z)
      {
        s = MathF.Sqrt(1 + u.y - r.x - f.z) * 2;
        return new Quaternion((u.x + r.y) / s, s / 4, (f.y + u.z) / s, (f.x - r.z) / s);
      }
      s = MathF.Sqrt(1 + f.z - r.x - u.y) * 2;
      return new Quaternion((f.x + r.z) / s, (f.y + u.z) / s, s / 4, (r.y - u.x) / s);
    }

    /// <summary>Degrees in 0..360, in the order Euler takes them.</summary>
    public Vector3 eulerAngles
    {
      get
      {
        var ex = MathF.Asin(Math.Clamp(-2 * (y * z - w * x), -1, 1));
        var ey = MathF.Atan2(2 * (x * z + w * y), 1 - 2 * (x * x + y * y));
        var ez = MathF.Atan2(2 * (x * y + w * z), 1 - 2 * (x * x + z * z));
        return new Vector3(Degrees(ex), Degrees(ey), Degrees(ez));
      }
    }

    static float Degrees(float radians)
    {
      var d = radians * Mathf.Rad2Deg;
      return d < 0 ? d + 360 : d;
    }
  }

  public struct Matrix4x4
  {
    public static Matrix4x4 identity => default;
  }

  public struct Color
  {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color white => new Color(1, 1, 1);
    public static Color green => new Color(0, 1, 0);
  }

  public class AnimationCurve
  {
    float _t0, _v0, _t1, _v1;

    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
      new AnimationCurve { _t0 = timeStart, _v0 = valueStart, _t1 = timeEnd, _v1 = valueEnd };

    public float Evaluate(float time) => Mathf.Lerp(_v0, _v1, (time - _t0) / (_t1 - _t0));
  }

  public static class Mathf
  {
    public const float Deg2Rad = MathF.PI / 180;
    public const float Rad2Deg = 180 / MathF.PI;

    public static bool Approximately(float a, float b) => MathF.Abs(a - b) <= 1e-6f * MathF.Max(1, MathF.Max(MathF.Abs(a), MathF.Abs(b)));
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0, 1);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
  }

  /// <summary>Seeded, so a run repeats exactly.</summary>
  public static class Random
  {
    static System.Random _random = new System.Random(0);

    public static void InitState(int seed) => _random = new System.Random(seed);
    public static float value => (float) _random.NextDouble();
    public static int Range(int min, int max) => max > min ? _random.Next(min, max) : min;
  }
}
