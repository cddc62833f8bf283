using System;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;

namespace StreetViewMapper
{
    /// <summary>
    /// Shows an OBJ file with its materials in a window, and prints each object's measures.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: mono Example.exe file.obj");
                return 1;
            }

            Mesh mesh = new Mesh();
            using (GameWindow window = new GameWindow(512, 512))
            {
                window.Title = args[0];
                // Texture materials are read by Init, so it runs once the GL context is current.
                window.Load += (sender, e) =>
                {
                    mesh.Init(args[0]);
                    Vector3 min = new Vector3(float.MaxValue);
                    Vector3 max = new Vector3(float.MinValue);
                    foreach (Object3D o in mesh.objects)
                    {
                        Console.WriteLine(String.Format("{0}: {1}, {2} vertices, material {3}, length {4}, area {5}, volume {6}", o.name, o.faceType, o.vertex.Length / 3, o.material.name, o.ComputeLength(), o.ComputeArea(), o.ComputeVolume()));
                        for (int i = 0; i < o.vertex.Length; i += 3)
                        {
                            Vector3 v = new Vector3(o.vertex[i + 0], o.vertex[i + 1], o.vertex[i + 2]);
                            min = Vector3.ComponentMin(min, v);
                            max = Vector3.ComponentMax(max, v);
                        }
                    }

                    // Looks down -z at the bounding box, with a margin around it.
                    Vector3 centre = (min + max) / 2;
                    float half = Math.Max(max.X - min.X, max.Y - min.Y) * 0.6f;
                    GL.MatrixMode(MatrixMode.Projection);
                    GL.LoadIdentity();
                    GL.Ortho(centre.X - half, centre.X + half, centre.Y - half, centre.Y + half, -max.Z - 1, -min.Z + 1);
                };
                window.Resize += (sender, e) => GL.Viewport(0, 0, window.Width, window.Height);
                window.RenderFrame += (sender, e) =>
                {
                    GL.Clear(ClearBufferMask.ColorBufferBit);
                    mesh.Display();
                    window.SwapBuffers();
                };
                window.KeyDown += (sender, e) =>
                {
                    if (e.Key == Key.Escape)
                    {
                        window.Exit();
                    }
                };
                window.Run(30.0);
            }
            return 0;
        }
    }
}
