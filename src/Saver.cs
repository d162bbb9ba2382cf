/*
 * A borderless, topmost window covering the primary screen that renders Choreo's scene until a
 * key, a click or mouse travel closes it. OnLoad must run before Draw: it makes an OpenGL 3.3
 * forward-compatible context on the form's handle and creates the Choreo, three shader programs,
 * one cube mesh shared by every figure kind, and an RGBA16F framebuffer with a depth buffer. A 16
 * ms timer then calls Draw with the seconds since construction. Each frame draws the background
 * and the instanced figures into that HDR target, rebuilds its mipmaps, and resolves it through
 * the post program to the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using OpenTK.Platform;

namespace MuertosSaver {

// The full-screen saver window: a GL 3.3 context on the form, one frame of Choreo every tick.
class Saver : Form {
    GraphicsContext gc;
    Choreo ch; Mesh[] mesh = new Mesh[Choreo.KINDS];
    /// <summary>
    /// GL object names; W and H are the client size at load and fix both the target's size and the
    /// aspect.
    /// </summary>
    int objP, bgP, postP, emptyVao, inst, fbo, hdr, W, H;
    readonly Stopwatch clock = Stopwatch.StartNew();
    Point m0;

    public Saver() {
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual;
        Bounds = Screen.PrimaryScreen.Bounds; TopMost = true;
        SetStyle(ControlStyles.Opaque | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
        Cursor.Hide();
        m0 = Cursor.Position;
        KeyDown += (s, e) => Close();
        MouseDown += (s, e) => Close();
        // Cursor travel is summed as |dx| + |dy| from the position at construction, so moving 5
        // right and 4 down (9) closes the window while smaller jitter does not.
        MouseMove += (s, e) => { Point p = Cursor.Position; if (Math.Abs(p.X - m0.X) + Math.Abs(p.Y - m0.Y) > 8) Close(); };
    }

    protected override void OnLoad(EventArgs e) {
        base.OnLoad(e);
        Toolkit.Init(); IWindowInfo wi;
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) wi = Utilities.CreateWindowsWindowInfo(Handle);
        else {
            // On other platforms, the X11 display, screen and root window are read by reflection
            // from non-public static fields of the WinForms X11 backend.
            Type x = Type.GetType("System.Windows.Forms.XplatUIX11, System.Windows.Forms");
            Func<string, object> f = n => x.GetField(n, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            wi = Utilities.CreateX11WindowInfo((IntPtr)f("DisplayHandle"), (int)f("ScreenNo"), Handle, (IntPtr)f("RootWindow"), IntPtr.Zero);
        }
        // Requests 32-bit colour, 24-bit depth, no stencil and no multisampling. LoadAll must
        // follow MakeCurrent so the entry points load against a current context.
        gc = new GraphicsContext(new GraphicsMode(32, 24, 0, 0), wi, 3, 3, GraphicsContextFlags.ForwardCompatible);
        gc.MakeCurrent(wi);
        ((IGraphicsContextInternal)gc).LoadAll();
        W = ClientSize.Width; H = ClientSize.Height;
        ch = new Choreo((float)W / H, new Settings());
        objP = Prog(Shaders.ObjVS, Shaders.ObjFS); bgP = Prog(Shaders.BgVS, Shaders.BgFS); postP = Prog(Shaders.BgVS, Shaders.PostFS);
        // A core context refuses draws with no vertex array bound, so the attribute-less
        // full-screen passes bind this empty one.
        emptyVao = GL.GenVertexArray();
        // Created before Cube, which binds it as the source of instance attributes 4 to 8 in the
        // mesh's vertex array.
        inst = GL.GenBuffer();
        Mesh cube = Cube();
        for (int k = 0; k < mesh.Length; k++) mesh[k] = cube;
        // HDR target, with mipmaps for the bloom
        hdr = GL.GenTexture(); GL.BindTexture(TextureTarget.Texture2D, hdr);
        GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba16f, W, H, 0, PixelFormat.Rgba, PixelType.Float, IntPtr.Zero);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapLinear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.ClampToEdge);
        GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.ClampToEdge);
        // Allocates the mipmap chain once so the texture is complete; Draw regenerates the levels
        // after every frame.
        GL.GenerateMipmap(GenerateMipmapTarget.Texture2D);
        int depth = GL.GenRenderbuffer(); GL.BindRenderbuffer(RenderbufferTarget.Renderbuffer, depth);
        GL.RenderbufferStorage(RenderbufferTarget.Renderbuffer, RenderbufferStorage.DepthComponent24, W, H);
        fbo = GL.GenFramebuffer(); GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
        GL.FramebufferTexture2D(FramebufferTarget.Framebuffer, FramebufferAttachment.ColorAttachment0, TextureTarget.Texture2D, hdr, 0);
        GL.FramebufferRenderbuffer(FramebufferTarget.Framebuffer, FramebufferAttachment.DepthAttachment, RenderbufferTarget.Renderbuffer, depth);
        // A WinForms timer ticks on the UI thread, where the context was made current.
        var tm = new Timer { Interval = 16 };
        tm.Tick += (s, a) => Draw((float)clock.Elapsed.TotalSeconds);
        tm.Start();
    }

    static int Prog(string vs, string fs) {
        int p = GL.CreateProgram();
        GL.AttachShader(p, Sh(ShaderType.VertexShader, vs)); GL.AttachShader(p, Sh(ShaderType.FragmentShader, fs));
        GL.LinkProgram(p);
        return p;
    }
    static int Sh(ShaderType t, string src) {
        int s = GL.CreateShader(t); GL.ShaderSource(s, src); GL.CompileShader(s);
        int ok; GL.GetShader(s, ShaderParameter.CompileStatus, out ok);
        // A failed compile throws with the driver's info log.
        if (ok == 0) throw new Exception(GL.GetShaderInfoLog(s));
        return s;
    }

    // Placeholder: the figures' meshes are art that this code doesn't hold, so one plain cube,
    // its corners at unit distance, stands in for every kind (aux and material 0).
    Mesh Cube() {
        var v = new List<float>(); var ix = new List<uint>();
        for (int f = 0; f < 6; f++) {
            int ax = f % 3; float sg = f < 3 ? 1 : -1;
            for (int j = 0; j < 4; j++) {
                // Each vertex has ten floats, and its position and normal both sit at ±1 on the
                // face's axis, with the other coordinates set by j. For face 0 the corners run
                // (1,-1,-1), (1,1,-1), (1,1,1), (1,-1,1), and the six indices split them into two
                // triangles.
                var p = new float[10]; p[ax] = sg; p[3 + ax] = sg;
                p[(ax + 1) % 3] = j == 1 || j == 2 ? 1 : -1; p[(ax + 2) % 3] = j >= 2 ? 1 : -1;
                v.AddRange(p);
            }
            uint b = (uint)f * 4; ix.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
        }
        var m = new Mesh { Vao = (uint)GL.GenVertexArray(), Vbo = (uint)GL.GenBuffer(), Ibo = (uint)GL.GenBuffer(), Verts = ix.Count, Norm = 1f / (float)Math.Sqrt(3) };
        GL.BindVertexArray(m.Vao);
        GL.BindBuffer(BufferTarget.ArrayBuffer, m.Vbo);
        GL.BufferData(BufferTarget.ArrayBuffer, v.Count * 4, v.ToArray(), BufferUsageHint.StaticDraw);
        GL.BindBuffer(BufferTarget.ElementArrayBuffer, m.Ibo);
        GL.BufferData(BufferTarget.ElementArrayBuffer, ix.Count * 4, ix.ToArray(), BufferUsageHint.StaticDraw);
        int[] size = { 3, 3, 3, 1 };
        // Attributes 0 to 3 read 3, 3, 3 and 1 floats at byte offsets 0, 12, 24 and 36 of the
        // 40-byte vertex.
        for (int l = 0, o = 0; l < 4; o += size[l] * 4, l++) { GL.EnableVertexAttribArray(l); GL.VertexAttribPointer(l, size[l], VertexAttribPointerType.Float, false, 40, o); }
        // per-figure attributes i0..i4: the model matrix's columns, then hue, glow, A and tint
        GL.BindBuffer(BufferTarget.ArrayBuffer, inst);
        // Each of the five vec4 attributes steps once per instance; the 80-byte stride is the
        // 20-float row Draw writes.
        for (int l = 4; l < 9; l++) { GL.EnableVertexAttribArray(l); GL.VertexAttribPointer(l, 4, VertexAttribPointerType.Float, false, 80, (l - 4) * 16); GL.VertexAttribDivisor(l, 1); }
        GL.BindVertexArray(0);
        return m;
    }

    /// <summary>
    /// Looked up on every call; a missing name returns -1, which GL's uniform calls ignore.
    /// </summary>
    static int U(int p, string n) { return GL.GetUniformLocation(p, n); }
    /// <summary>
    /// Nine floats become the uniforms c0, c1 and c2, three floats each.
    /// </summary>
    static void Pal(int p, float[] c) { for (int i = 0; i < 3; i++) GL.Uniform3(U(p, "c" + i), c[3 * i], c[3 * i + 1], c[3 * i + 2]); }

    internal void Draw(float t) {
        Pose[] ps; float swoop;
        int n = ch.Evaluate(t, out ps, out swoop);
        float[] pal = ch.Palette(t);
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, fbo);
        GL.Viewport(0, 0, W, H);
        // Only depth is cleared; colour comes from the background pass, which is drawn first with
        // depth testing off.
        GL.Clear(ClearBufferMask.DepthBufferBit);
        GL.Disable(EnableCap.DepthTest);
        GL.UseProgram(bgP);
        GL.Uniform2(U(bgP, "res"), (float)W, H); GL.Uniform1(U(bgP, "T"), t); GL.Uniform2(U(bgP, "off"), 0f, 0f); Pal(bgP, pal);
        GL.BindVertexArray(emptyVao); GL.DrawArrays(PrimitiveType.Triangles, 0, 3);

        GL.Enable(EnableCap.DepthTest);
        GL.UseProgram(objP);
        // Swoop 1 pulls the camera in to 0.7 of CAM_D. The field of view stays fixed by CAM_D,
        // where its half-height is 1, so the figures fill more of the frame.
        float camD = Choreo.CAM_D * (1 - 0.3f * swoop);
        Matrix4 view = Matrix4.CreateTranslation(0, 0, -camD);
        Matrix4 proj = Matrix4.CreatePerspectiveFieldOfView(2 * (float)Math.Atan(1 / Choreo.CAM_D), (float)W / H, 0.05f, 30f);
        GL.UniformMatrix4(U(objP, "view"), false, ref view); GL.UniformMatrix4(U(objP, "proj"), false, ref proj);
        GL.Uniform1(U(objP, "T"), t); GL.Uniform1(U(objP, "kick"), Choreo.Beat(t)); GL.Uniform1(U(objP, "camD"), camD); Pal(objP, pal);
        // One scratch array sized for every figure; each kind packs its own figures from index 0
        // and uploads only the first c rows.
        var d = new float[n * 20];
        for (int k = 0; k < Choreo.KINDS; k++) {
            int c = 0; float sz = ch.KindSize(k);
            for (int i = 0; i < n; i++) {
                if (ch.Kind[i] != k) continue;
                Pose p = ps[i]; int o = c++ * 20;
                // The rotated basis vectors, scaled by pose and kind size, form the matrix's first
                // three columns and the position forms the fourth.
                V3 ax = Choreo.Rot(p.R, new V3(1, 0, 0)) * (p.S * sz), ay = Choreo.Rot(p.R, new V3(0, 1, 0)) * (p.S * sz), az = Choreo.Rot(p.R, new V3(0, 0, 1)) * (p.S * sz);
                // Hue advances in golden-ratio steps: figure 1 gets 0.618 and figure 2 gets 0.236.
                float[] row = { ax.X, ax.Y, ax.Z, 0, ay.X, ay.Y, ay.Z, 0, az.X, az.Y, az.Z, 0, p.P.X, p.P.Y, p.P.Z, 1,
                                i * 0.618034f % 1f, p.Glow, p.A, p.Tint };
                row.CopyTo(d, o);
            }
            if (c == 0) continue;
            Mesh m = mesh[k];
            GL.Uniform1(U(objP, "kind"), k); GL.Uniform1(U(objP, "norm"), m.Norm);
            GL.BindBuffer(BufferTarget.ArrayBuffer, inst);
            // BufferData respecifies the instance storage on each call; the vertex array already
            // records inst as the source, so no attribute setup repeats.
            GL.BufferData(BufferTarget.ArrayBuffer, c * 80, d, BufferUsageHint.StreamDraw);
            GL.BindVertexArray(m.Vao);
            GL.DrawElementsInstanced(PrimitiveType.Triangles, m.Verts, DrawElementsType.UnsignedInt, IntPtr.Zero, c);
        }

        // Must come after the figures and before the post pass samples hdr, so the levels match
        // this frame.
        GL.BindTexture(TextureTarget.Texture2D, hdr); GL.GenerateMipmap(GenerateMipmapTarget.Texture2D);
        GL.BindFramebuffer(FramebufferTarget.Framebuffer, 0);
        GL.Disable(EnableCap.DepthTest);
        GL.UseProgram(postP);
        // hdr is still bound on unit 0, which is where the sampler points.
        GL.ActiveTexture(TextureUnit.Texture0); GL.Uniform1(U(postP, "hdr"), 0);
        GL.Uniform2(U(postP, "outRes"), (float)W, H);
        GL.Uniform1(U(postP, "sdr"), 1); GL.Uniform1(U(postP, "flipY"), 0);
        GL.Uniform1(U(postP, "peak"), 1000f); GL.Uniform1(U(postP, "sat"), 1f); GL.Uniform1(U(postP, "bloomAmt"), 0.5f);
        GL.BindVertexArray(emptyVao); GL.DrawArrays(PrimitiveType.Triangles, 0, 3);
        gc.SwapBuffers();
    }
}

} // namespace
