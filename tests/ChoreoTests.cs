/*
 * xUnit checks that pin Choreo's timeline, palette blend, figure counts and poses on a 16:9 aspect
 * with default Settings, along with TintScale and the quaternion and curve maths. The expected
 * values are fixed times and numbers, so changing scene length or counts in Choreo means changing
 * them here.
 */
using System;
using Xunit;

namespace MuertosSaver {

public class ChoreoTests {
    static Choreo New() { return new Choreo(16f / 9f, new Settings()); }
    /// <summary>
    /// Compares by distance and fails with both vectors printed.
    /// </summary>
    static void Near(V3 e, V3 a, float tol = 1e-4f) { Assert.True((e - a).Len < tol, $"({e.X}, {e.Y}, {e.Z}) vs ({a.X}, {a.Y}, {a.Z})"); }

    [Fact]
    public void TimelineStepsScenesAndFadesBeforeEachBoundary() {
        var c = New(); int s; float l, b;
        c.Timeline(10, out s, out l, out b); Assert.Equal(0, s); Assert.Equal(10f, l, 3); Assert.Equal(0f, b);
        c.Timeline(25.4, out s, out l, out b); Assert.Equal(0f, b);
        c.Timeline(27.75, out s, out l, out b); Assert.Equal(0, s); Assert.Equal(0.5f, b, 3);
        c.Timeline(29.99, out s, out l, out b); Assert.True(b > 0.99f);
        c.Timeline(31, out s, out l, out b); Assert.Equal(1, s); Assert.Equal(1f, l, 3); Assert.Equal(0f, b);
        // 95 s lies in the fourth 30 s span yet expects scene 0 at 5 s, so three scenes repeat.
        c.Timeline(95, out s, out l, out b); Assert.Equal(0, s); Assert.Equal(5f, l, 3);
    }

    [Fact]
    public void PaletteLandsOnTheNextSceneAsTheFadeEnds() {
        var c = New();
        Assert.Equal(1f, c.Palette(10)[0]);
        Assert.Equal(0f, c.Palette(29.9999)[0], 2);
        Assert.Equal(0f, c.Palette(40)[0]);
        // Palette element 0 crosses at the same 0.5 that the timeline blend reports at 27.75 s.
        Assert.Equal(0.5f, c.Palette(27.75)[0], 3);
    }

    [Fact]
    public void EvaluateCountsAndPosesInAndOutOfTheCrossFade() {
        var c = New(); Pose[] p; float sw;
        int lanes = c.Evaluate(10, out p, out sw);
        Assert.Equal(140, lanes); Assert.Equal(0f, sw);
        int garl = c.Evaluate(40, out p, out sw);
        Assert.Equal(77, garl);                                   // 2 fixed figures and 5 rows of 15
        V3 fixed0 = p[0].P;
        // The fixed figure bobs by 0.015 sin(0.6 t); at 40 s that is sin(24).
        Near(new V3(-0.10f, -0.30f + 0.015f * (float)Math.Sin(24), 0.45f), fixed0);
        Assert.Equal(0.36f, p[0].S, 2);
        Assert.Equal(lanes, c.Evaluate(26, out p, out sw));        // both scenes drawn while fading
        Assert.True(p[100].S > 0.05f);
        c.Evaluate(29.9999, out p, out sw);
        Assert.True(p[100].S < 1e-3f);                            // missing from the balcony: shrinks away
        Near(new V3(-0.10f, -0.30f + 0.015f * (float)Math.Sin(0.6 * 29.9999), 0.45f), p[0].P, 1e-2f);
    }

    [Fact]
    public void AltarGathersIntoTheLoopAndLetsGo() {
        var c = New(); Pose[] p; float sw;
        int n = c.Evaluate(66, out p, out sw);                   // altar, its cycle at 10.5 s: gathered
        // ceil(2 × 16/9 / 0.235) = ceil(15.13) = 16 columns by ceil(2 / 0.235) = ceil(8.51) = 9
        // rows, so 144 figures.
        Assert.Equal((int)Math.Ceiling(2f * 16f / 9f / 0.235f) * (int)Math.Ceiling(2f / 0.235f), n);
        Assert.Equal(1f, sw);
        Assert.Equal(6f, p[0].Tint);                              // the level stays, its wash is gone
        // Gathered poses must stay finite.
        foreach (var q in p) Assert.False(float.IsNaN(q.P.X) || float.IsNaN(q.R.W));
        c.Evaluate(75, out p, out sw);                            // a new cycle: back on the grid
        Assert.Equal(0f, sw);
        Assert.Equal(6.85f, p[0].Tint, 4);
    }

    [Fact]
    public void TintScaleKeepsTheLevelAndScalesTheFraction() {
        // 4 + 0.85 × 0.5 = 4.425; a factor of 2 leaves 4.85, a negative factor drops the fraction,
        // and level 1.9 maps to 0.
        Assert.Equal(4.425f, Choreo.TintScale(4.85f, 0.5f), 4);
        Assert.Equal(4.85f, Choreo.TintScale(4.85f, 2f), 4);
        Assert.Equal(4f, Choreo.TintScale(4.85f, -1f), 4);
        Assert.Equal(0f, Choreo.TintScale(1.9f, 1f));
    }

    [Fact]
    public void QuaternionsRotateComposeAndSlerp() {
        Q z = Q.Axis(new V3(0, 0, 5), (float)Math.PI / 2), x = Q.Axis(new V3(1, 2, 0.5f), 0.9f);
        // The axis length of 5 is ignored, and a quarter turn about z takes x to y.
        Near(new V3(0, 1, 0), Choreo.Rot(z, new V3(1, 0, 0)));
        V3 v = new V3(0.3f, -0.7f, 0.2f);
        Near(Choreo.Rot(z, Choreo.Rot(x, v)), Choreo.Rot(z * x, v));
        float h = (float)Math.Sqrt(0.5);
        Near(new V3(h, h, 0), Choreo.Rot(Q.Slerp(Q.Id, z, 0.5f), new V3(1, 0, 0)));
        Q nz = new Q(-z.X, -z.Y, -z.Z, -z.W);                     // the same turn, the long way round
        Near(new V3(h, h, 0), Choreo.Rot(Q.Slerp(Q.Id, nz, 0.5f), new V3(1, 0, 0)));
        // Equal ends take the linear branch, and the quarter turn takes -y to x.
        Near(new V3(1, 0, 0), Choreo.Rot(Q.Slerp(z, z, 0.3f), new V3(0, -1, 0)));
    }

    [Fact]
    public void CurvePassesItsPointsAndWraps() {
        var c = new Curve(new[] { 1f, 0f, 0f, 1f, -1f, 0f, 0f, -1f }, 0.5f, 0.1f);
        Near(new V3(0.5f, 0.1f, 0), c.At(0));
        Near(new V3(0, 0.6f, 0), c.At(0.25f));
        Near(c.At(0.1f), c.At(3.1f)); Near(c.At(0.75f), c.At(-0.25f));
        // Halfway between (0.5, 0.1) and (0, 0.6), the spline gives (0.3125, 0.4125), about 0.52
        // from the origin.
        Assert.True(c.At(0.125f).Len > 0.3f);                     // between points it stays on the outline
    }
}

} // namespace
