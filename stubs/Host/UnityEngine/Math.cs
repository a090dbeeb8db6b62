// Stand-in for Unity's vector and math types, with the members Personify uses.
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 forward => new(0, 0, 1);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized { get { var m = magnitude; return m > 1e-5f ? this * (1f / m) : zero; } }

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    /// <summary>A rotation; the stand-in keeps it as yaw (around y) then pitch (around x), in degrees.</summary>
    public struct Quaternion
    {
        private readonly float _yaw, _pitch;
        private Quaternion(float yaw, float pitch) { _yaw = yaw; _pitch = pitch; }

        public static Quaternion identity => default;
        /// <summary>
        /// The z (roll) angle is dropped here, while Unity rolls about z.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) => new(y, x);

        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        /// <summary>
        /// upwards is ignored in this stub, while Unity uses it to set the roll.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var flat = MathF.Sqrt(forward.x * forward.x + forward.z * forward.z);
            return new(MathF.Atan2(forward.x, forward.z) * 180f / MathF.PI, -MathF.Atan2(forward.y, flat) * 180f / MathF.PI);
        }

        public Vector3 eulerAngles => new(((_pitch % 360f) + 360f) % 360f, ((_yaw % 360f) + 360f) % 360f, 0);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float p = q._pitch * MathF.PI / 180f, y = q._yaw * MathF.PI / 180f;
            // pitch turns about x, then yaw about y
            float vy = v.y * MathF.Cos(p) - v.z * MathF.Sin(p), vz = v.y * MathF.Sin(p) + v.z * MathF.Cos(p);
            return new(v.x * MathF.Cos(y) + vz * MathF.Sin(y), vy, -v.x * MathF.Sin(y) + vz * MathF.Cos(y));
        }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float InverseLerp(float a, float b, float v) => a == b ? 0f : Clamp((v - a) / (b - a), 0f, 1f);
    }
}
