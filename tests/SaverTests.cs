/*
 * Shows a real Saver so OnLoad builds its context and draws the 40 s frame. It then reads the
 * window back and expects no GL error and over 100 distinct colours.
 */
using System.Linq;
using OpenTK.Graphics.OpenGL;
using Xunit;

namespace MuertosSaver {

public class SaverTests {
    [Fact]
    public void DrawsAFrameOfTheSaver() {
        var s = new Saver();
        s.Show();
        s.Draw(40f);
        int w = s.ClientSize.Width, h = s.ClientSize.Height; var px = new int[w * h];
        GL.ReadPixels(0, 0, w, h, PixelFormat.Rgba, PixelType.UnsignedByte, px);
        Assert.Equal(ErrorCode.NoError, GL.GetError());
        Assert.True(px.Distinct().Count() > 100);
        s.Close();
    }
}

} // namespace
