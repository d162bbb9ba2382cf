/*
 * Computes, for each frame, the position, rotation, size, glow, calm, tint and animation value of
 * every figure in a screensaver that cycles through three scenes. Evaluate reads the timeline
 * clock and has Scene fill pool a for the current scene. During a cross-fade it also fills pool b
 * for the next scene, then blends b into a figure by figure. Finish then layers per-kind spin and
 * motion onto a, which is returned with the count of live figures. Ensure grows a, b and the Kind
 * table together, so every index a scene uses has a pose slot and a kind. Hash gives repeatable
 * per-figure randomness, so a figure keeps its kind and quirks from frame to frame.
 */
using System;

namespace MuertosSaver {

// ---------------------------------------------------------------- choreography

class Choreo {
    // Three scenes, cross-fading at the end of each.
    // 0 PROCESSION · 1 BALCONY garlands · 2 ALTAR with the skull grid.
    public const float CAM_D = 3.0f;
    /// <summary>
    /// KINDS is the number of figure kinds and matches the lengths of KSIZE and KWEIGHT; TRANS is
    /// the cross-fade length in seconds at the end of each scene.
    /// </summary>
    public const int KINDS = 10; const float TRANS = 4.5f;
    public const float BAR = 1.8f; // length of one beat bar, seconds
    /// <summary>
    /// Half-width of the view: the scenes spread figures over x from about -Aspect to Aspect, while
    /// y spans about -1 to 1.
    /// </summary>
    public float Aspect;
    /// <summary>
    /// dens multiplies the spacing in every scene, so a larger value gives fewer, wider-spaced
    /// figures, while figure sizes are divided by it; sceneLen is one scene's length in seconds.
    /// </summary>
    readonly float dens, sceneLen;
    /// <summary>
    /// Outline curve for the altar loop, built once and shared by all instances.
    /// </summary>
    static Curve flyShape;
    /// <summary>
    /// Length in seconds of one gather-and-release cycle on the altar's local clock.
    /// </summary>
    const float CYC = 19f;
    /// <summary>
    /// Pose pools: a holds the current scene and, after Evaluate, the returned frame; b holds the
    /// incoming scene during a cross-fade. Only Ensure grows them, together with Kind.
    /// </summary>
    Pose[] a = new Pose[0], b = new Pose[0];
    public int[] Kind = new int[0];

    /// <summary>
    /// Relative size of each kind, read through KindSize.
    /// </summary>
    static readonly float[] KSIZE = {0.8f,0.8f,0.8f,0.9f,0.85f,0.75f,1.25f,0.7f,0.9f,0.8f};
    /// <summary>
    /// Selection weights per kind, summing to 1, which PickKind walks cumulatively.
    /// </summary>
    static readonly float[] KWEIGHT = {0.12f,0.14f,0.1f,0.12f,0.1f,0.07f,0.07f,0.08f,0.09f,0.11f};

    public Choreo(float aspect, Settings st) {
        Aspect = aspect; dens = st.DensityScale; sceneLen = st.SceneSeconds;
        BuildCurves();
    }

    // ---- constructions shared by the scenes
    static float Hash(int i, int salt) {
        // Fractional part of a scaled sine, a repeatable pseudo-random value in [0,1) for an index
        // and a salt; different salts give unrelated values for the same figure.
        double v = Math.Sin(i * 12.9898 + salt * 78.233) * 43758.5453; return (float)(v - Math.Floor(v)); }
    /// <summary>
    /// Clamps to [0,1] before the smoothstep curve, so inputs outside that range give a flat 0 or
    /// 1.
    /// </summary>
    static float Smooth(float x) { x = Math.Max(0f, Math.Min(1f, x)); return x * x * (3f - 2f * x); }
    static float Sin(double x) { return (float)Math.Sin(x); }
    static float Cos(double x) { return (float)Math.Cos(x); }
    /// <summary>
    /// Remainder kept non-negative for positive m: Mod(-0.5, 1.8) gives 1.3, where % alone would
    /// give -0.5.
    /// </summary>
    static float Mod(float x, float m) { float r = x % m; return r < 0 ? r + m : r; }

    // beat envelope: quick attack, exponential decay, silent for x < 0
    static float Env(float x) {
        // Attack reaches full height at 0.06 s, and the decay has a 0.28 s time constant, so
        // Env(0.06) is about 0.81.
        return x < 0 ? 0 : Smooth(x / 0.06f) * (float)Math.Exp(-x / 0.28f);
    }

    // one strong pulse per bar, two softer ones after it
    public static float Beat(float t) {
        // Pulses start at 0, 0.6 and 1.2 s into each 1.8 s bar; the later two are 0.45 the height
        // of the first.
        float m = Mod(t, BAR);
        return Env(m) + 0.45f * Env(m - BAR / 3f) + 0.45f * Env(m - 2f * BAR / 3f);
    }
    /// <summary>
    /// For h = 0.30 the running total passes 0.12 and 0.26, then reaches 0.36, so kind 2 is
    /// returned. The final return covers an h at or above a total that rounding leaves just under
    /// 1.
    /// </summary>
    static int PickKind(float h) { float c = 0; for (int k = 0; k < KINDS; k++) { c += KWEIGHT[k]; if (h < c) return k; } return KINDS - 1; }
    /// <summary>
    /// Facing kinds get mirrored about Y to face left or right, Flyer kinds get extra lift, and
    /// FrontOn kinds keep only small sways; kind 8 is both Facing and Flyer.
    /// </summary>
    static bool Facing(int k) { return k == 8; }
    static bool Flyer(int k) { return k == 3 || k == 8; } // always in flight
    static bool FrontOn(int k) { return k == 0 || k == 3 || k == 9; }

    void Ensure(int n) {
        // When the pool is already large enough, existing poses and kinds are left untouched.
        if (a.Length >= n) return;
        // Growth is at least to double the current length, so small increases do not reallocate
        // every frame.
        int m = Math.Max(n, a.Length * 2);
        Array.Resize(ref a, m); Array.Resize(ref b, m);
        int old = Kind.Length; Array.Resize(ref Kind, m);
        // Only the new slots get kinds, so existing figures keep theirs across growth.
        for (int i = old; i < m; i++) Kind[i] = PickKind(Hash(i, 1));
        // Indices 0 and 1 are the balcony's two fixed figures; pinning them here, after every
        // resize, makes Finish always treat them as kind 0 and kind 2.
        Kind[0] = 0; if (m > 1) Kind[1] = 2;
    }

    // ---- the timeline clock
    public void Timeline(double t, out int scene, out float local, out float blend) {
        float L = sceneLen;
        double n = t / L;
        // With sceneLen 30 and t = 95, n is about 3.17, so scene is 0 and local is 5.
        scene = (int)Math.Floor(n) % 3;
        local = (float)(t - Math.Floor(n) * L);
        // Blend stays 0 until the last TRANS seconds and then eases to 1; with sceneLen 30, local
        // 27.75 gives (27.75 - 25.5) / 4.5 = 0.5, and Smooth(0.5) = 0.5.
        blend = local > L - TRANS ? Smooth((local - (L - TRANS)) / TRANS) : 0f;
    }

    // ---- tinted light — per scene, with the cross-fade mixing the two
    public float[] Palette(double t) {
        int s; float local, blend; Timeline(t, out s, out local, out blend);
        float[][] P = { // nine light values per scene
            new float[]{1f,.50f,.02f, 1.00f,.10f,.60f, .020f,.004f,.030f},
            new float[]{0f,.80f,.75f, 1.00f,.55f,.05f, .006f,.012f,.032f},
            new float[]{.95f,.85f,.10f, 1.00f,.25f,.55f, .022f,.006f,.020f} };
        // Each of the nine values moves from the current scene's set toward the next one's as
        // blend goes from 0 to 1; scene 2 blends back toward scene 0.
        float[] A = P[s], B = P[(s + 1) % 3], o = new float[9];
        for (int i = 0; i < 9; i++) o[i] = A[i] + (B[i] - A[i]) * blend;
        return o;
    }

    static void BuildCurves() {
        // Built only on the first call; later instances reuse the static curve.
        if (flyShape != null) return;
        float[] d = { // right half of the outline, mirrored to close it
            .05f,-.30f, .15f,-.50f, .42f,-.88f, .72f,-.80f, .82f,-.45f, .58f,-.08f, .64f,.02f,
            1.10f,.35f, 1.28f,.75f, 1.05f,.98f, .62f,.88f, .22f,.45f, .05f,.45f };
        var l = new System.Collections.Generic.List<float>(d);
        // Four extra points across the top near x = 0 bridge the right half to its mirror.
        l.Add(.10f); l.Add(.95f); l.Add(.02f); l.Add(.55f); l.Add(-.02f); l.Add(.55f); l.Add(-.10f); l.Add(.95f);
        // Appends the thirteen points of d in reverse order with x negated, so the 30-point path
        // runs through the right half, across the bridge, then down the left half to end near its
        // first point.
        for (int i = d.Length / 2 - 1; i >= 0; i--) { l.Add(-d[2 * i]); l.Add(d[2 * i + 1]); }
        flyShape = new Curve(l.ToArray(), 0.78f, -0.04f);
    }

    // Which part of the skull picture a grid point falls in:
    // 0 outside, 1 skull, 2 eye sockets and nose.
    static int SkullCell(V3 g) {
        // Distances to the two eye-socket centres at x = ±0.36, y = 0.10, each with radius 0.24.
        float dl = (float)Math.Sqrt((g.X - 0.36f) * (g.X - 0.36f) + (g.Y - 0.10f) * (g.Y - 0.10f));
        float dr = (float)Math.Sqrt((g.X + 0.36f) * (g.X + 0.36f) + (g.Y - 0.10f) * (g.Y - 0.10f));
        // Sockets and nose are tested before the cranium, so these holes win where regions
        // overlap; g = (0.36, 0.10) gives 2.
        if (dl < 0.24f || dr < 0.24f) return 2;
        if (Math.Abs(g.X) < 0.13f && g.Y > -0.40f && g.Y < -0.10f) return 2; // nasal
        // Ellipse with half-widths 0.98 and 0.86 centred at y = 0.12. g = (0, 0.5) is about 0.54
        // from each socket and misses the nose, then gives (0.38 / 0.86)² ≈ 0.195 < 1, so 1.
        if ((g.X / 0.98f) * (g.X / 0.98f) + ((g.Y - 0.12f) / 0.86f) * ((g.Y - 0.12f) / 0.86f) < 1.0f) return 1; // cranium
        if (Math.Abs(g.X) < 0.55f && g.Y > -0.97f && g.Y < -0.20f) return 1; // jaw
        return 0;
    }

    // ============================================================= 0 PROCESSION
    // Rows of figures scrolling sideways, alternate rows in opposite directions.
    int SceneLanes(bool toB, float t) {
        float hw = Aspect;
        float dy = 0.26f * dens, dx = 0.33f * dens;
        // Rows span y from -1.15 upward by dy; enough rows are made to cover about 2.3 units.
        int ny = (int)Math.Ceiling(2.3f / dy) + 1;
        // Rows are 0.9 wider than the view, so wrapping at ±W/2 happens off-screen; with Aspect
        // 1.78 and dens 1, W = 4.46, nx = 14 and ny = 10, giving 140 figures.
        float W = 2 * hw + 0.9f; int nx = (int)Math.Ceiling(W / dx);
        int n = nx * ny; Ensure(n);
        Pose[] o = toB ? b : a;
        // Centre from which the beat ripples outward, drifting slowly across the view.
        V3 c = new V3(0.65f * hw * Sin(0.08 * t + 1), 0.45f * Sin(0.11 * t), 0f);
        // w gives an 18 s period for the flow surge and the buildup.
        float w = 0.34906587f;
        // Integrated flow time: its rate 1 + 0.6(1 - cos wt) swings between 1 and 2.2, so rows
        // speed up and slow down without jumps in position.
        float FT = t + 0.6f * (t - Sin(w * t) / w);
        // Rises from 0 to 1 and back over each 18 s period, peaking when the flow runs fastest.
        float buildup = 0.5f - 0.5f * Cos(w * t);
        for (int r = 0; r < ny; r++) {
            float y = -1.15f + r * dy;
            float dir = r % 2 == 0 ? 1f : -1f;
            float speed = (0.08f + 0.04f * Hash(r, 3)) * dir;
            float cell = W / nx;
            float lane = 0.12f * Sin(r * 2.1) - 0.04f;
            for (int e = 0; e < nx; e++) {
                int i = r * nx + e; int k = Kind[i];
                // Position along the row wraps into [-W/2, W/2); Hash(r, 5) shifts each row so the
                // columns do not line up.
                float u = Mod(e * cell + FT * speed + Hash(r, 5) * W, W) - W / 2;
                float gp = u * 1.7f + r * 1.3f + t * 0.10f;
                float rise = y + 0.06f * Sin(gp) + 0.02f * Sin(u * 3.7 - r);
                float tilt = 0.10f * Cos(gp);
                // flyers float higher
                float heave = Flyer(k) ? 0.07f + 0.05f * Sin(t * 1.3 + i) : 0.015f * Sin(t * 1.1 + i * 0.9);
                V3 p = new V3(u + (Flyer(k) ? 0.04f * Sin(t * 0.9 + i) : 0f), rise + heave, lane);
                float gb = Beat(t - (p - c).Len * 0.5f); // the beat spreads from a wandering centre
                p += new V3(0, 0.02f * gb,
                    0.06f * gb + 0.03f * Sin(t * 0.4 + i) + 0.05f * buildup);
                Q rot;
                // In rows moving with dir < 0, Facing figures turn half a turn about Y, so they
                // point the way their row travels.
                if (Facing(k))
                    rot = Q.Axis(new V3(0, 0, 1), (float)Math.Atan(tilt) * 2f + 0.15f * Sin(t * 0.8 + i)) *
                          (dir < 0 ? Q.Axis(new V3(0, 1, 0), (float)Math.PI) : Q.Id) *
                          Q.Axis(new V3(0, 1, 0), 0.25f * Sin(t * 0.21 + i) * dir);
                else if (FrontOn(k))
                    rot = Q.Axis(new V3(0, 0, 1), (float)Math.Atan(tilt) * 0.6f + 0.12f * Sin(t * 0.7 + i)) *
                          Q.Axis(new V3(0, 1, 0), 0.18f * Sin(t * 0.3 + i)); // faces the viewer
                else
                    rot = Q.Axis(new V3(0, 0, 1), (float)Math.Atan(tilt) * 0.5f) *
                          Q.Axis(new V3(0, 1, 0), dir * 0.30f + 0.15f * Sin(t * 0.3 + i * 0.7)) *
                          Q.Axis(new V3(1, 0, 0), 0.10f * Sin(gp) - 0.08f * gb);
                o[i].P = p; o[i].R = rot;
                // Size is divided by dens, while spacing grows with it; the beat adds up to 6%,
                // and Hash(i, 9) adds a fixed ±8% per figure.
                o[i].S = (0.105f / dens) * (1f + 0.06f * gb) * (0.92f + 0.16f * Hash(i, 9));
                o[i].Glow = 0.9f * gb + 0.4f * buildup;
                // Calm feeds Finish, where higher values damp the idle spin more.
                o[i].Calm = Facing(k) || FrontOn(k) ? 0.8f : 0.4f;
            }
        }
        return n;
    }

    // ============================================================= 1 BALCONY
    // Two fixed figures in front of five garland rows, one behind another;
    // each row scrolls at its own speed along its own curve.
    int SceneGarlands(bool toB, float t) {
        float hw = Aspect;
        float W = 2 * hw + 0.8f;
        // Each row has at least 8 figures; with Aspect 1.78 and dens 1, W = 4.36 and p = 15,
        // giving 77 figures.
        int p = Math.Max(8, (int)Math.Ceiling(W / (0.30f * dens)));
        int n = 2 + 5 * p; Ensure(n);
        Pose[] o = toB ? b : a;
        float bz = Beat(t);
        // Index 0 is the larger fixed figure; it sways slowly and swells 2.5% on the beat.
        o[0].P = new V3(-0.10f, -0.30f + 0.015f * Sin(t * 0.6), 0.45f);
        o[0].R = Q.Axis(new V3(0, 1, 0), 0.22f * Sin(t * 0.25)) * Q.Axis(new V3(0, 0, 1), 0.05f * Sin(t * 0.9 * Math.PI / BAR));
        o[0].S = 0.36f * (1f + 0.025f * bz); o[0].Glow = bz; o[0].Calm = 1;
        o[1].P = new V3(0.62f, -0.55f, 0.2f);
        o[1].R = Q.Axis(new V3(0, 1, 0), 0.40f) * Q.Axis(new V3(1, 0, 0), 0.10f);
        o[1].S = 0.26f; o[1].Glow = 0.5f + bz; o[1].Calm = 1;
        for (int l = 0; l < 5; l++) {
            // Rows sit at y 0.98, 0.62, 0.26, -0.10 and -0.46, and z steps up from -0.35 by 0.12
            // per row.
            float y = 0.98f - l * 0.36f;
            float amp = 0.10f + 0.04f * Hash(l, 2);
            float dir = l % 2 == 0 ? 1f : -1f;
            float spd = 0.05f * dir;
            float z = -0.35f + 0.12f * l;
            float swing = Sin(t * 0.55 + l * 1.7);
            for (int c = 0; c < p; c++) {
                // The figures after the two fixed ones are laid out row by row, p to a row.
                int i = 2 + l * p + c; int k = Kind[i];
                float gu = (float)c / p * W + spd * t + Hash(l, 5) * W;
                float u = Mod(gu, W) - W / 2;
                float xn = 2f * u / W;
                // Each row sags as a parabola: at its centre (xn = 0) it sits amp below y, and at
                // the wrap ends (xn = ±1) it reaches y.
                float rise = y + amp * (xn * xn - 1f) + 0.02f * swing;
                // Derivative of the sag amp·4u²/W², which is 8·amp·u/W², used as the tilt that
                // follows the garland.
                float slope = amp * 4f * u / (W * W) * 2f;
                float depth = z + 0.1f * swing * (1f - xn * xn);
                // Each pulse is delayed 0.3 s per unit of |u|, so it travels outward from x = 0
                // along the garland.
                float g = Beat(t - 0.3f * Math.Abs(u));
                V3 at = new V3(u, rise - 0.07f, depth);
                if (Flyer(k)) // flyers hover above the garland
                    at += new V3(0.06f * Sin(t * 0.9 + c), 0.10f + 0.06f * Sin(t * 1.4 + c * 2.1), 0.1f);
                o[i].P = at;
                float heave = 0.25f * swing * (1f - xn * xn) + 0.08f * Sin(t * 1.3 + c);
                if (Facing(k))
                    o[i].R = (Sin(t * 0.3 + c) < 0 ? Q.Axis(new V3(0, 1, 0), (float)Math.PI) : Q.Id) *
                             Q.Axis(new V3(0, 0, 1), 0.15f * Sin(t * 0.8 + c));
                else
                    o[i].R = Q.Axis(new V3(0, 0, 1), (float)Math.Atan(slope) + 0.10f * heave) *
                             Q.Axis(new V3(1, 0, 0), heave); // follows the slope of the garland
                o[i].S = (0.105f / dens) * (1f + 0.05f * g) * (0.92f + 0.16f * Hash(i, 9));
                o[i].Glow = g;
                o[i].Calm = k == 4 || FrontOn(k) || Facing(k) ? 0.85f : 0.5f;
            }
        }
        return n;
    }

    // rotates a vector by a quaternion
    public static V3 Rot(Q q, V3 v) {
        // Rotates v by unit quaternion q: with t = 2(u × v), the result is v + w·t + u × t, with
        // no full quaternion product.
        V3 u = new V3(q.X, q.Y, q.Z); V3 t = V3.Cross(u, v) * 2f;
        return v + t * q.W + V3.Cross(u, t);
    }

    // A figure-eight path, morphing towards the outline shape as morph goes to 1,
    // slowly reoriented by three sines.
    static V3 Loop(float th, float morph, float t) {
        float s = Sin(th), c = Cos(th);
        // x follows cos θ and z follows sin 2θ, tracing a figure eight in the x-z plane, with
        // time-varying ripples in y and z.
        V3 fig = new V3(1.55f * c, 0.62f * s * (1f + 0.2f * Sin(2 * th + t * 0.6)) + 0.1f * Sin(3 * th - t * 0.8),
                        0.42f * Sin(2 * th) + 0.15f * Cos(3 * th + t * 0.5));
        V3 o = flyShape.At(th / (2 * (float)Math.PI));
        V3 shape = new V3(o.X, o.Y, 0.12f * Sin(3 * th));
        // The first two tilts fade to 30% as morph reaches 1, while the quicker Y sway grows with
        // morph.
        Q q = Q.Axis(new V3(0.3f, 1, 0.1f), 0.3f * Sin(t * 0.17) * (1 - 0.7f * morph)) *
              Q.Axis(new V3(1, 0, 0), 0.2f * Sin(t * 0.13 + 1) * (1 - 0.7f * morph)) *
              Q.Axis(new V3(0, 1, 0), 0.25f * Sin(t * 1.6) * morph);
        return Rot(q, V3.Lerp(fig, shape, morph));
    }
    /// <summary>
    /// 0 until 8 s into the cycle, eased to 1 by 10.5 s, then held; c = 9.25 gives Smooth(0.5) =
    /// 0.5.
    /// </summary>
    static float Morph(float c) { return c < 8 ? 0 : c < 10.5f ? Smooth((c - 8f) / 2.5f) : 1f; }

    // rises to 1 and falls back to 0 within each cycle
    public float SwoopAmount(float lt) {
        // Over each 19 s cycle: 0 until 2.5 s, eased up by 5.5 s, held at 1 until 13.5 s, eased
        // down by 16.5 s; lt = 4 gives Smooth(0.5) = 0.5.
        float c = Mod(lt, CYC);
        if (c < 2.5f) return 0f;
        if (c < 5.5f) return Smooth((c - 2.5f) / 3f);
        if (c < 13.5f) return 1f;
        if (c < 16.5f) return 1f - Smooth((c - 13.5f) / 3f);
        return 0f;
    }

    // ============================================================= 2 ALTAR
    // A grid of figures drawing a skull; in each cycle the grid gathers
    // into a moving loop and then lets go again.
    int SceneQuilt(bool toB, float t, float lt) {
        const float H = 1f;
        float dx = 0.235f * dens;
        // The grid covers 2·Aspect by 2 at spacing dx; with Aspect 1.78 and dens 1, nx = 16 and ny
        // = 9, giving 144 figures.
        int nx = (int)Math.Ceiling(2f * Aspect / dx), ny = (int)Math.Ceiling(2f * H / dx), total = nx * ny;
        Ensure(total);
        Pose[] o = toB ? b : a;
        // Number of places around the loop, total / 3 rounded up; each run of three consecutive
        // indices shares one place.
        int m = (total + 2) / 3;
        float c = Mod(lt, CYC), M = Morph(c);
        // Half-diagonal of the view, which scales r to about 0 at the centre and 1 at the corners.
        float diag = (float)Math.Sqrt(Aspect * Aspect + H * H);
        for (int i = 0; i < total; i++) {
            int col = i % nx, row = i / nx;
            V3 g = new V3((col - (nx - 1) * 0.5f) * dx, (row - (ny - 1) * 0.5f) * dx, 0);
            float r = g.Len / diag; // distance from the centre
            int cell = SkullCell(g);
            bool hull = cell > 0;
            // About 14% of the points outside the skull become sparks, chosen per index.
            bool spark = cell == 0 && Hash(i, 61) > 0.86f;
            float g1 = Beat(t - g.Len * 0.6f);
            float u = (g.X + Aspect) / (2 * Aspect);
            float wv = Sin(u * 6 - t * 1.0 + g.Y * 1.7), cv = Cos(u * 6 - t * 1.0 + g.Y * 1.7);
            // The raised sine to the fourth power stays near 0 most of the time, with short peaks,
            // so sparks flicker.
            float sp = spark ? (float)Math.Pow(0.5 + 0.5 * Math.Sin(t * 1.6 + Hash(i, 12) * 40), 4) : 0;
            int k = Kind[i];
            // A is the resting grid pose and B the pose on the loop; E below moves each figure
            // between them.
            Pose A = default(Pose);
            A.P = g + new V3(0, 0.02f * wv, (hull ? 0.12f : 0f) + 0.08f * wv + 0.05f * g1);
            A.R = Q.Axis(new V3(0, 1, 0), -0.30f * cv) * Q.Axis(new V3(1, 0, 0), 0.10f * Sin(t * 0.5 + i));
            A.S = (0.105f / dens) * (hull ? 1.04f + 0.08f * g1 : 0.92f + 0.12f * sp);
            A.Glow = hull ? 0.45f + 0.5f * g1 : 0.15f + 0.9f * sp;
            A.A = 0;
            // The even part holds twice a class code (eyes and nose 2, skull 1, spark 4, other 3),
            // and the 0.85 on top is what TintScale fades; cell 1 gives 2.85.
            A.Tint = 2f * (cell == 2 ? 2f : cell == 1 ? 1f : spark ? 4f : 3f) + 0.85f;
            // Seat within the group of three sharing a loop place; th advances with t, so the
            // whole loop keeps circulating.
            int seat = i % 3;
            float th = (float)((i / 3) / (float)m * 2 * Math.PI + t * 0.16f);
            V3 tg = Loop(th, M, t);
            // The tangent from a small forward step, a normal in the x-y plane and a binormal
            // frame the orbit.
            V3 tv = (Loop(th + 0.01f, M, t) - tg).Norm;
            V3 nv = V3.Cross(tv, new V3(0, 0, 1)).Norm; V3 bd = V3.Cross(tv, nv);
            if (seat < 2) {                        // two of every three circle around the path
                float w = th * 6 + t * 0.8f + seat * (float)Math.PI;
                // The orbit radius shrinks from 0.18 to 0.03 as the loop morphs into the outline.
                tg += (nv * Cos(w) + bd * Sin(w)) * (0.18f - 0.15f * M);
            }
            Pose B = default(Pose); B.P = new V3(tg.X * 1.05f, tg.Y, tg.Z - 0.15f);
            if (Facing(k))
                B.R = Q.Axis(new V3(0, 0, 1), tv.X < 0 ? -Math.Max(-0.6f, Math.Min(0.6f, (float)Math.Atan2(tv.Y, Math.Abs(tv.X)))) :
                             Math.Max(-0.6f, Math.Min(0.6f, (float)Math.Atan2(tv.Y, Math.Abs(tv.X))))) *
                      Q.Axis(new V3(0, 1, 0), tv.X < 0 ? (float)Math.PI : 0);
            else
                B.R = Q.Axis(new V3(0, 0, 1), -0.2f * (float)Math.Atan2(tv.Y, tv.X) * (1 - M)) *
                      Q.Axis(new V3(0, 1, 0), 0.4f * Sin(th * 2 + t * 0.4)) * Q.Axis(new V3(1, 0, 0), 0.15f * Sin(t * 0.5 + i));
            // Orbiting seats are slightly larger, and all figures shrink by up to 28% once
            // morphed.
            B.S = (seat < 2 ? 0.12f : 0.105f) * (1f - 0.28f * M) / dens;
            B.Glow = 0.35f + 0.65f * (float)Math.Pow(0.5 + 0.5 * Math.Sin(th * 4 - t * 1.6 + seat), 4);
            B.A = 0; B.Tint = 0;
            // E stays continuous: just before 13.5 s the gathering term is already 1 for any r
            // below about 6.7, and the release term starts at 1; by 19 s it is 0 for every Hash
            // value.
            float E;
            if (c < 2.5f) E = 0;
            else if (c < 13.5f) E = Smooth((c - 2.5f - 1.4f * r) / 1.6f); // gathering, from the centre out
            else E = 1f - Smooth((c - 13.5f - 1.3f * Hash(i, 13)) / 1.7f); // letting go
            // Figures lift by up to 0.6 in z midway through the move.
            o[i].P = V3.Lerp(A.P, B.P, E) + new V3(0, 0, 0.6f * Sin(Math.PI * E));
            o[i].R = Q.Slerp(A.R, B.R, E);
            o[i].S = A.S + (B.S - A.S) * E;
            o[i].Glow = A.Glow + (B.Glow - A.Glow) * E;
            o[i].Calm = 0.5f;
            // The tint's 0.85 fades as E rises, leaving only the class code once gathered.
            o[i].Tint = TintScale(A.Tint, 1f - E);
        }
        return total;
    }

    // ---- scene dispatch, with the blend
    public static float TintScale(float w, float k) {
        // Keeps the even part 2·floor(w/2) and scales the remainder by k clamped to [0,1]; w below
        // 2 gives 0. TintScale(2.85, 0.5) = 2 + 0.425 = 2.425.
        float L = (float)Math.Floor(w / 2f); return L <= 0f ? 0f : L * 2f + (w - L * 2f) * Math.Max(0f, Math.Min(1f, k));
    }

    int Scene(int id, bool toB, float t, float lt) {
        Pose[] o = toB ? b : a;
        // Only SceneQuilt writes Tint, so the whole pool is zeroed first to keep old altar tints
        // off figures in the other scenes.
        for (int i = 0; i < o.Length; i++) o[i].Tint = 0;
        if (id == 0) return SceneLanes(toB, t);
        if (id == 1) return SceneGarlands(toB, t);
        return SceneQuilt(toB, t, lt);
    }

    // ---------------------------------------------------------- public: one frame
    // Fills the A pool; returns the count. swoop in [0,1] for all sculpture at once.
    public int Evaluate(double time, out Pose[] outp, out float swoop) {
        int s; float local, blend; Timeline(time, out s, out local, out blend);
        float t = (float)time;
        // Next scene, wrapping from 2 back to 0.
        int sb = (s + 1) % 3;
        float lt = s == 2 ? local + TRANS : 0;                        // skull-local clock
        // While the altar fades in, its clock runs from 0 to TRANS over the blend; once the altar
        // is current, local + TRANS carries on from TRANS without a jump.
        float lt2 = sb == 2 ? Math.Max(0, local - (sceneLen - TRANS)) : 0;
        int na = Scene(s, false, t, lt);
        // Non-zero only while the altar is current, and fades out as it hands over.
        swoop = s == 2 ? SwoopAmount(lt) * (1 - blend) : 0;
        // Outside a cross-fade, pool b is left untouched and the current scene is returned
        // directly.
        if (blend <= 0) { Finish(na, t); outp = a; return na; }
        int nb = Scene(sb, true, t, lt2);
        int n = Math.Max(na, nb);
        Ensure(n);
        for (int i = 0; i < n; i++) {
            // A figure absent from one scene borrows its pose from the other with size 0, so it
            // grows in or shrinks away on the spot.
            Pose oa = i < na ? a[i] : b[i], ob = i < nb ? b[i] : a[i];
            float Sa = i < na ? oa.S : 0, Sb = i < nb ? ob.S : 0;
            // Each figure starts at a hashed blend between 0 and 0.35 and finishes between 0.65
            // and 1; Hash 0.2 starts at 0.07 and ends at 0.72.
            float w = Smooth((blend - 0.35f * Hash(i, 17)) / 0.65f);
            // h peaks midway through each figure's move, lifting it, pushing it along z and adding
            // glow.
            float h = (float)Math.Sin(Math.PI * w);
            a[i].P = V3.Lerp(oa.P, ob.P, w) + new V3(0.08f * h * Sin(i * 1.3), 0.14f * h * h, 0.5f * h);
            a[i].R = Q.Slerp(oa.R, ob.R, w);
            a[i].S = Sa + (Sb - Sa) * w;
            a[i].Glow = oa.Glow + (ob.Glow - oa.Glow) * w + 0.6f * h * h;
            a[i].Calm = oa.Calm + (ob.Calm - oa.Calm) * w;
            float wa = i < na ? oa.Tint : 0, wb = i < nb ? ob.Tint : 0;
            // Tint hands over at w = 0.5: the outgoing remainder fades over the first half and the
            // incoming one grows over the second.
            a[i].Tint = w < 0.5f ? TintScale(wa, 1 - 2 * w) : TintScale(wb, 2 * w - 1);
        }
        Finish(n, t);
        outp = a;
        return n;
    }

    static Q Spin(int i, float t) {
        // Idle wobble on three axes at per-figure rates.
        Q q = Q.Axis(new V3(0, 1, 0), 0.32f * Sin(t * (0.40 + 0.30 * Hash(i, 21)) + i)) *
              Q.Axis(new V3(1, 0, 0), 0.10f * Sin(t * (0.36 + 0.26 * Hash(i, 22)) + 2 * i)) *
              Q.Axis(new V3(0, 0, 1), 0.07f * Sin(t * (0.31 + 0.26 * Hash(i, 31)) + 3 * i));
        float per = 9f + 8f * Hash(i, 26);
        // Each figure has its own period of 9 to 17 s and phase offset; cy counts periods, and
        // seed draws fresh values for each one.
        float C = t / per + Hash(i, 27) * 7f;
        int cy = (int)Math.Floor(C);
        float ph = C - cy;
        int seed = cy * 7919 + i * 31;
        float dur = (3f + 1.5f * Hash(seed, 28)) / per;
        // In 30% of periods the figure turns a full 2π about Y over the first 3 to 4.5 s, eased so
        // it ends where it began; per = 12, ph = 0.083 and dur = 0.25 give ease = 0.25, a quarter
        // turn.
        if (Hash(seed, 29) < 0.3f && ph < dur) {
            float ease = 0.5f - 0.5f * Cos(Math.PI * ph / dur);
            q = q * Q.Axis(new V3(0, 1, 0), ease * 2 * (float)Math.PI * (Hash(seed, 34) < 0.5f ? -1 : 1));
        }
        return q;
    }

    /// <summary>
    /// Runs on pool a after any blending, so spin and per-kind motion sit on top of the blended
    /// pose and A is rewritten here for each figure.
    /// </summary>
    void Finish(int n, float t) {
        for (int i = 0; i < n; i++) {
            int k = Kind[i];
            // Calm is floored at 0.3 and raised for some kinds; slerping toward identity by cal
            // means calm 1 cancels the spin and 0.3 keeps 70% of it.
            float cal = Math.Max(a[i].Calm, 0.3f);
            if (FrontOn(k) || Facing(k) || k == 4)
                cal = Math.Max(cal, 0.75f);
            else if (k == 2)
                cal = Math.Max(cal, 0.6f);
            a[i].R = a[i].R * Q.Slerp(Spin(i, t), Q.Id, cal);
            if (k == 9) // slow roll about its own axis
                a[i].R = a[i].R * Q.Axis(new V3(0, 0, 1), t * 0.2f * (Hash(i, 55) < 0.5f ? 1 : -1) + Hash(i, 56) * 6.28f);
            else if (k == 7) // twitches with each beat
                a[i].R = a[i].R * Q.Axis(new V3(0, 0, 1), 0.35f * Beat(t + Hash(i, 57)) * Sin(t * 40.0 + i));
            // A is a per-kind oscillation in [-1,1] with a hashed phase: 2.6, 1.3 and 13 rad/s for
            // kinds 3, 4 and 8, and 0 for the rest.
            if (k == 3) a[i].A = Sin(t * 2.6 + Hash(i, 61) * 6.28);
            else if (k == 4) a[i].A = Sin(t * 1.3 + Hash(i, 62) * 6.28);
            else if (k == 8) a[i].A = Sin(t * 13.0 + Hash(i, 63) * 6.28);
            else a[i].A = 0;
        }
    }

    /// <summary>
    /// No range check, so k must lie from 0 to KINDS - 1.
    /// </summary>
    public float KindSize(int k) { return KSIZE[k]; }
}

} // namespace
