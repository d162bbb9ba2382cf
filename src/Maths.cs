/*
 * Small value types and a curve that the choreography and renderer build on. V3 holds points and
 * directions, Q holds rotations as unit quaternions, Pose holds a figure's placement and shading
 * values, and Curve is a closed path sampled by a wrapping parameter. All values are floats, and
 * double is used only inside trig calls and the slerp angle.
 */
using System;

namespace MuertosSaver {

struct V3 {
    public float X, Y, Z;
    public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public static V3 operator +(V3 a, V3 b) { return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
    public static V3 operator -(V3 a, V3 b) { return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
    public static V3 operator *(V3 a, float s) { return new V3(a.X * s, a.Y * s, a.Z * s); }
    public float Len { get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); } }
    /// <summary>
    /// Divides by the length, so a zero vector gives non-finite components.
    /// </summary>
    public V3 Norm { get { return this * (1f / Len); } }
    /// <summary>
    /// Right-handed: Cross((1,0,0), (0,1,0)) gives (0,0,1).
    /// </summary>
    public static V3 Cross(V3 a, V3 b) { return new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
    public static V3 Lerp(V3 a, V3 b, float t) { return a + (b - a) * t; }
}

// unit quaternion
struct Q {
    public float X, Y, Z, W;
    public Q(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    public static readonly Q Id = new Q(0, 0, 0, 1);
    public static Q Axis(V3 axis, float ang) {
        // The axis is normalised first, so its length doesn't matter; a turn of π/2 about z gives
        // (0, 0, 0.7071, 0.7071).
        V3 n = axis.Norm; float s = (float)Math.Sin(ang / 2);
        return new Q(n.X * s, n.Y * s, n.Z * s, (float)Math.Cos(ang / 2));
    }
    // Hamilton product: a * b rotates by b first, then by a
    public static Q operator *(Q a, Q b) {
        return new Q(a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                     a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                     a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
                     a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);
    }
    // along the shorter arc; nearly equal ends are mixed linearly and renormalised
    public static Q Slerp(Q a, Q b, float t) {
        float d = a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;
        // q and -q are the same rotation, so flipping b when the dot product is negative picks the
        // shorter arc.
        if (d < 0) { d = -d; b = new Q(-b.X, -b.Y, -b.Z, -b.W); }
        float wa = 1 - t, wb = t;
        if (d < 0.9995f) {
            double th = Math.Acos(d), s = Math.Sin(th);
            // Halfway from Id to the π/2 turn about z: d = 0.7071 and th = π/4, so both weights
            // are sin(π/8)/sin(π/4) ≈ 0.541. That gives (0, 0, 0.383, 0.924), a π/4 turn.
            wa = (float)(Math.Sin((1 - t) * th) / s); wb = (float)(Math.Sin(t * th) / s);
        }
        Q q = new Q(a.X * wa + b.X * wb, a.Y * wa + b.Y * wb, a.Z * wa + b.Z * wb, a.W * wa + b.W * wb);
        float l = (float)Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
        return new Q(q.X / l, q.Y / l, q.Z / l, q.W / l);
    }
}

struct Pose { public V3 P; public Q R; public float S, Glow, Calm, A, Tint; }

// A closed Catmull-Rom curve through (x, y) pairs, scaled and shifted in y.
class Curve {
    readonly V3[] p;
    public Curve(float[] xy, float scale, float dy) {
        p = new V3[xy.Length / 2];
        // The halving drops an odd trailing value in xy; the pair (1, 0) with scale 0.5 and dy 0.1
        // becomes (0.5, 0.1, 0).
        for (int i = 0; i < p.Length; i++) p[i] = new V3(xy[2 * i] * scale, xy[2 * i + 1] * scale + dy, 0);
    }
    // one segment per point; u wraps, so any u is on the curve
    public V3 At(float u) {
        int n = p.Length;
        // Needs at least one point, since the index arithmetic takes a modulo by the count. With
        // four points, u = 0.25 gives i = 1 and f = 0, so exactly p[1]; u = -0.25 wraps to 0.75
        // and segment 3.
        float f = (u - (float)Math.Floor(u)) * n; int i = (int)f; f -= i;
        V3 a = p[(i + n - 1) % n], b = p[i % n], c = p[(i + 1) % n], d = p[(i + 2) % n];
        return (b * 2f + (c - a) * f + (a * 2f - b * 5f + c * 4f - d) * (f * f) + (b * 3f - a - c * 3f + d) * (f * f * f)) * 0.5f;
    }
}

class Settings { public float DensityScale = 1f, SceneSeconds = 30f; }

} // namespace
