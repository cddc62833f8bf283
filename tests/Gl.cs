using OpenTK;
using OpenTK.Graphics.OpenGL;

namespace StreetViewMapper.Tests
{
    /// <summary>
    /// A small window whose GL context the drawing tests draw into, and the read-back of its pixels.
    /// </summary>
    static class Gl
    {
        public const int Size = 64;

        public static GameWindow Window()
        {
            GameWindow window = new GameWindow(Size, Size);
            window.MakeCurrent();
            GL.Viewport(0, 0, Size, Size);
            Clear();
            return window;
        }

        public static void Clear()
        {
            GL.ClearColor(0.0f, 0.0f, 0.0f, 1.0f);
            GL.Clear(ClearBufferMask.ColorBufferBit);
        }

        public static byte[] Pixel(int x, int y)
        {
            byte[] rgba = new byte[4];
            GL.ReadPixels(x, y, 1, 1, PixelFormat.Rgba, PixelType.UnsignedByte, rgba);
            return rgba;
        }
    }
}
