using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace StreetViewMapper.Tests
{
    public class MeshTests
    {
        static readonly byte[] Black = { 0, 0, 0, 255 };
        static readonly byte[] Red = { 255, 0, 0, 255 };
        static readonly byte[] White = { 255, 255, 255, 255 };
        static readonly byte[] Green = { 0, 255, 0, 255 };
        static readonly byte[] Blue = { 0, 0, 255, 255 };

        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        string Write(string name, string text)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// An image whose top half is green and bottom half blue, and the library that names it
        /// beside a plain red material.
        /// </summary>
        void WriteMaterials()
        {
            using (Bitmap bitmap = new Bitmap(4, 4))
            {
                for (int y = 0; y < 4; y++)
                {
                    for (int x = 0; x < 4; x++)
                    {
                        bitmap.SetPixel(x, y, y < 2 ? Color.Lime : Color.Blue);
                    }
                }
                bitmap.Save(Path.Combine(folder, "picture.png"), System.Drawing.Imaging.ImageFormat.Png);
            }
            Write("scene.mtl", "newmtl red\nKd 1.0  0 0\n\nnewmtl picture\nmap_Kd picture.png\n");
        }

        [Fact]
        public void Init_ReadsEachObjectWithItsFaceType()
        {
            Mesh mesh = new Mesh();
            mesh.Init(Write("shapes.obj",
                "# shapes\n" +
                "o line\nv 0 0 0\nv 3  4 0\nf 1 2 \n" +
                "o square\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvn 0 0 1\nf 3//1 4//1 5//1\nf 3//1 5//1 6//1\n" +
                "o quad\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nf 7 8 9 10\n" +
                "o dots\nv 5 6 7\nv 8 9 10\n"));

            Assert.Equal(new[] { "line", "square", "quad", "dots" }, mesh.objects.ConvertAll(o => o.name).ToArray());
            Assert.Equal(new[] { Object3D.FaceType.Lines, Object3D.FaceType.Triangles, Object3D.FaceType.Quads, Object3D.FaceType.Points }, mesh.objects.ConvertAll(o => o.faceType).ToArray());
            Assert.Equal(5.0f, mesh.objects[0].ComputeLength());

            // The two triangles share two corners, which are stored once.
            Object3D square = mesh.objects[1];
            Assert.Equal(new float[] { 0, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0 }, square.vertex);
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, square.indices);
            Assert.Equal(12, square.normal.Length);
            Assert.Empty(square.texture);

            Assert.Equal(new[] { 0, 1, 2, 3 }, mesh.objects[2].indices);

            Object3D dots = mesh.objects[3];
            Assert.Equal(new float[] { 5, 6, 7, 8, 9, 10 }, dots.vertex);
            Assert.Equal(new[] { 0, 1 }, dots.indices);
        }

        [Fact]
        public void Init_GivesEachObjectItsOwnVerticesTexturesAndNormals()
        {
            Mesh mesh = new Mesh();
            mesh.Init(Write("two.obj",
                "o first\nv 0 0 0\nv 1 0 0\nv 0 1 0\nvt 0 0\nvn 0 0 -1\nf 1/1/1 2/1/1 3/1/1\n" +
                "o second\nv 5 0 0\nv 6 0 0\nv 6 1 0\nvt 0.25 0.5\nvt 0.75 0.5\nvn 0 0 1\nf 6/3/2 4/2/2 5/3/2\n"));

            Object3D second = mesh.objects[1];
            Assert.Equal(new float[] { 6, 1, 0, 5, 0, 0, 6, 0, 0 }, second.vertex);
            Assert.Equal(new float[] { 0.75f, 0.5f, 0.25f, 0.5f, 0.75f, 0.5f }, second.texture);
            Assert.Equal(new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1 }, second.normal);
            Assert.Equal(new[] { 0, 1, 2 }, second.indices);
        }

        [Fact]
        public void Init_ReadsMaterialLibrariesAndUsesTheNamedMaterial()
        {
            WriteMaterials();
            // A culture with a decimal comma, and doubled spaces in the usemtl and Kd lines.
            System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("it-IT");
            try
            {
                using (Gl.Window())
                {
                    Mesh mesh = new Mesh();
                    mesh.Init(Write("scene.obj",
                        "mtllib scene.mtl\n" +
                        "o a\nusemtl  red\nv 0.5 0 0\n" +
                        "o b\nusemtl picture\nv 0 0 0\n" +
                        "o c\nusemtl missing\nv 0 0 0\n"));

                    Assert.Equal(2, mesh.materials.Count);
                    Material red = mesh.objects[0].material;
                    Assert.Same(mesh.materials["red"], red);
                    Assert.Equal(new float[] { 0.5f, 0, 0 }, mesh.objects[0].vertex);
                    Assert.Equal(Material.MaterialType.Diffuse, red.materialType);
                    Assert.Equal(new OpenTK.Vector4(1, 0, 0, 1), red.diffuseColor);

                    Material picture = mesh.objects[1].material;
                    Assert.Same(mesh.materials["picture"], picture);
                    Assert.Equal(Material.MaterialType.Texture, picture.materialType);
                    Assert.Equal(new OpenTK.Vector4(1, 1, 1, 1), picture.diffuseColor);
                    Assert.EndsWith("picture.png", picture.textureFileName);

                    Material missing = mesh.objects[2].material;
                    Assert.Null(missing.name);
                    Assert.Equal(Material.MaterialType.Diffuse, missing.materialType);
                }
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Display_DrawsTheShownObjectsInTheirMaterials()
        {
            WriteMaterials();
            using (Gl.Window())
            {
                Mesh mesh = new Mesh();
                // The left half is red, the top right quarter textured; in the bottom right
                // quarter a white line crosses row 24 and a hidden red quad fills rows 0 to 15.
                mesh.Init(Write("scene.obj",
                    "mtllib scene.mtl\n" +
                    "o left\nusemtl red\nv -1 -1 0\nv 0 -1 0\nv 0 1 0\nv -1 1 0\nf 1 2 3 4\n" +
                    "o right\nusemtl picture\nv 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\nf 5/1 6/2 7/3 8/4\n" +
                    "o line\nv 0 -0.234375 0\nv 1 -0.234375 0\nf 9 10\n" +
                    "o hidden\nusemtl red\nv 0 -1 0\nv 1 -1 0\nv 1 -0.5 0\nv 0 -0.5 0\nf 11 12 13 14\n"));
                mesh.objects[3].showObject = false;

                mesh.Display();
                Assert.Equal(Red, Gl.Pixel(16, 32));
                Assert.Equal(Green, Gl.Pixel(48, 56));
                Assert.Equal(Blue, Gl.Pixel(48, 40));
                Assert.Equal(White, Gl.Pixel(48, 24));
                Assert.Equal(Black, Gl.Pixel(48, 8));

                Gl.Clear();
                mesh.Display(true, false);
                Assert.Equal(Red, Gl.Pixel(16, 32));
                Assert.Equal(Green, Gl.Pixel(48, 56));
                Assert.Equal(Black, Gl.Pixel(48, 24));
                Assert.Equal(Black, Gl.Pixel(48, 8));

                Gl.Clear();
                mesh.Display(true, true);
                Assert.Equal(Black, Gl.Pixel(48, 24));
                Assert.Equal(Red, Gl.Pixel(48, 8));

                Gl.Clear();
                mesh.Display(false, true);
                Assert.Equal(White, Gl.Pixel(48, 24));
                Assert.Equal(Red, Gl.Pixel(48, 8));
            }
        }

        [Fact]
        public void Release_DropsObjectsAndMaterials()
        {
            WriteMaterials();
            using (Gl.Window())
            {
                Mesh mesh = new Mesh();
                mesh.Init(Write("scene.obj", "mtllib scene.mtl\no a\nusemtl red\nv 0 0 0\n"));

                mesh.Release();

                Assert.Empty(mesh.objects);
                Assert.Empty(mesh.materials);
            }
        }
    }
}
