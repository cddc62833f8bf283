/*
 * Holds one drawable piece of geometry as flat arrays: xyz positions, optional xyz normals and uv
 * coordinates sharing the same per-vertex numbering, and an index list grouped by faceType into
 * points, pairs, triples or quads. Display binds these arrays as OpenGL client-side vertex arrays
 * and draws them with DrawElements between the material's Begin and End. The Compute methods read
 * the same arrays: two rebuild the normal array from the faces, and the others measure segment
 * length, surface area or enclosed volume. Clone returns a copy with its own arrays.
 */
using System;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;

namespace StreetViewMapper
{
    public class Object3D : ICloneable
    {
        #region Members

        /// <summary>
        /// Decides how indices are grouped in the geometry methods and which OpenGL primitive
        /// Display uses.
        /// </summary>
        public enum FaceType
        {
            Quads = 0,
            Triangles = 1,
            Lines = 2,
            Points = 3
        };

        /// <summary>
        /// Mesh.Init sets this to Points and then to the face type it reads.
        /// </summary>
        public FaceType faceType = FaceType.Triangles;

        /// <summary>
        /// Flat xyz triples: vertex n sits at 3n to 3n+2, and entries of indices count vertices,
        /// not floats.
        /// </summary>
        public float[] vertex = new float[] { };
        /// <summary>
        /// Same numbering as vertex; an empty array means no normals are sent, and starting empty
        /// rather than null lets the Length tests work.
        /// </summary>
        public float[] normal = new float[] { };
        /// <summary>
        /// uv pairs: vertex n sits at 2n and 2n+1.
        /// </summary>
        public float[] texture = new float[] { };
        public int[] indices = new int[] { };

        public string name;
        /// <summary>
        /// Read by Mesh.Display; the Display methods here draw regardless of it.
        /// </summary>
        public bool showObject = true;

        /// <summary>
        /// Its Begin and End bracket the draw call in Display.
        /// </summary>
        public Material material = new Material();

        #endregion

        /// <summary>
        /// Copies faceType, name and the four arrays; the copy gets its own default material and
        /// showObject true from the field initialisers. name must not be null, since Clone is
        /// called on it.
        /// </summary>
        public object Clone()
        {
            Object3D o = new Object3D();

            // Copia dei valori primitivi
            o.faceType = this.faceType;

            o.name = (string)this.name.Clone();
            o.vertex = (float[])this.vertex.Clone();
            o.normal = (float[])this.normal.Clone();
            o.texture = (float[])this.texture.Clone();
            o.indices = (int[])this.indices.Clone();

            return o;
        }

        public void Display()
        {
            Display(false);
        }

        /// <summary>
        /// noMaterial skips Begin and End, leaving whatever material state the caller set. Client
        /// states enabled here are disabled again after drawing, so later draws do not keep reading
        /// these array pointers.
        /// </summary>
        public void Display(bool noMaterial)
        {
            if (!noMaterial)
            {
                material.Begin();
            }

            GL.EnableClientState(EnableCap.VertexArray);
            GL.VertexPointer(3, VertexPointerType.Float, 0, vertex);
            // Normal and texture arrays are enabled only when non-empty; without them OpenGL uses
            // its current normal and texture coordinate for every vertex.
            if (normal.Length > 0)
            {
                GL.EnableClientState(EnableCap.NormalArray);
                GL.NormalPointer(NormalPointerType.Float, 0, normal);
            }
            if (texture.Length > 0)
            {
                GL.EnableClientState(EnableCap.TextureCoordArray);
                GL.TexCoordPointer(2, TexCoordPointerType.Float, 0, texture);
            }

            // Each FaceType value gets its own mode below.
            BeginMode drawMode = 0;
            switch (faceType)
            {
                case FaceType.Quads:
                    drawMode = BeginMode.Quads;
                    break;
                case FaceType.Triangles:
                    drawMode = BeginMode.Triangles;
                    break;
                case FaceType.Lines:
                    drawMode = BeginMode.Lines;
                    break;
                case FaceType.Points:
                    drawMode = BeginMode.Points;
                    break;
            }

            // The count is the number of indices, not primitives: 6 indices in Triangles mode draw
            // 2 triangles.
            GL.DrawElements(drawMode, indices.Length, DrawElementsType.UnsignedInt, indices);

            GL.DisableClientState(EnableCap.VertexArray);
            if (normal.Length > 0)
            {
                GL.DisableClientState(EnableCap.NormalArray);
            }
            if (texture.Length > 0)
            {
                GL.DisableClientState(EnableCap.TextureCoordArray);
            }

            if (!noMaterial)
            {
                material.End();
            }
        }

        /// <summary>
        /// Draws positions only, with no material; each consecutive pair of index entries becomes
        /// one segment, so the segments follow index-list order.
        /// </summary>
        public void DisplayWireframe()
        {
            GL.EnableClientState(EnableCap.VertexArray);
            GL.VertexPointer(3, VertexPointerType.Float, 0, vertex);

            GL.DrawElements(BeginMode.Lines, indices.Length, DrawElementsType.UnsignedInt, indices);

            GL.DisableClientState(EnableCap.VertexArray);
        }

        /// <summary>
        /// Gives each vertex the unit normal of a face that uses it. Vertices are shared between
        /// faces, so a later face overwrites what an earlier one wrote and the last face to touch a
        /// vertex wins. For Lines and Points the result is an all-zero array as long as vertex.
        /// </summary>
        public void ComputeFlatNormals()
        {
            normal = new float[vertex.Length];
            switch (faceType)
            {
                case FaceType.Triangles:
                    for (int i = 0; i < indices.Length; i += 3)
                    {
                        int i0 = 3 * indices[i + 0];
                        int i1 = 3 * indices[i + 1];
                        int i2 = 3 * indices[i + 2];

                        Vector3 p0 = new Vector3(vertex[i0 + 0], vertex[i0 + 1], vertex[i0 + 2]);
                        Vector3 p1 = new Vector3(vertex[i1 + 0], vertex[i1 + 1], vertex[i1 + 2]) - p0;
                        Vector3 p2 = new Vector3(vertex[i2 + 0], vertex[i2 + 1], vertex[i2 + 2]) - p0;

                        // Cross product of the two edges from p0: p0 (0,0,0), p1 (1,0,0), p2
                        // (0,1,0) give (0,0,1), so corners counter-clockwise seen from the front
                        // give a normal facing the viewer.
                        Vector3 n = Vector3.Cross(p1, p2); // Se fosse un'eccezione, posizioni collineari
                        float norm = n.Length;
                        // Zero-area faces are skipped, leaving zeros or an earlier face's normal
                        // on their vertices.
                        if (norm > 0)
                        {
                            n /= norm;

                            normal[i0 + 0] = n.X;
                            normal[i0 + 1] = n.Y;
                            normal[i0 + 2] = n.Z;

                            normal[i1 + 0] = n.X;
                            normal[i1 + 1] = n.Y;
                            normal[i1 + 2] = n.Z;

                            normal[i2 + 0] = n.X;
                            normal[i2 + 1] = n.Y;
                            normal[i2 + 2] = n.Z;
                        }
                    }
                    break;
                case FaceType.Quads:
                    // Each quad is taken as triangles (0,1,2) and (0,2,3); corners 0 and 2 end
                    // with the second triangle's normal.
                    for (int i = 0; i < indices.Length; i += 4)
                    {
                        int i0 = 3 * indices[i + 0];
                        int i1 = 3 * indices[i + 1];
                        int i2 = 3 * indices[i + 2];
                        int i3 = 3 * indices[i + 3];

                        Vector3 p0 = new Vector3(vertex[i0 + 0], vertex[i0 + 1], vertex[i0 + 2]);
                        Vector3 p1 = new Vector3(vertex[i1 + 0], vertex[i1 + 1], vertex[i1 + 2]) - p0;
                        Vector3 p2 = new Vector3(vertex[i2 + 0], vertex[i2 + 1], vertex[i2 + 2]) - p0;
                        Vector3 p3 = new Vector3(vertex[i3 + 0], vertex[i3 + 1], vertex[i3 + 2]) - p0;

                        Vector3 n = Vector3.Cross(p1, p2); // Se fosse un'eccezione, posizioni collineari
                        float norm = n.Length;
                        if (norm > 0)
                        {
                            n /= norm;

                            normal[i0 + 0] = n.X;
                            normal[i0 + 1] = n.Y;
                            normal[i0 + 2] = n.Z;

                            normal[i1 + 0] = n.X;
                            normal[i1 + 1] = n.Y;
                            normal[i1 + 2] = n.Z;

                            normal[i2 + 0] = n.X;
                            normal[i2 + 1] = n.Y;
                            normal[i2 + 2] = n.Z;
                        }

                        // p2 and p3 are both relative to p0, so this is the normal of triangle
                        // (0,2,3).
                        n = Vector3.Cross(p2, p3); // Se fosse un'eccezione, posizioni collineari
                        norm = n.Length;
                        if (norm > 0)
                        {
                            n /= norm;

                            normal[i0 + 0] = n.X;
                            normal[i0 + 1] = n.Y;
                            normal[i0 + 2] = n.Z;

                            normal[i2 + 0] = n.X;
                            normal[i2 + 1] = n.Y;
                            normal[i2 + 2] = n.Z;

                            normal[i3 + 0] = n.X;
                            normal[i3 + 1] = n.Y;
                            normal[i3 + 2] = n.Z;
                        }
                    }
                    break;
            }
        }


        /// <summary>
        /// Adds the unit normal of every face to each vertex it uses, then normalises each sum, so
        /// every adjacent face counts equally whatever its size. Faces with normals (0,0,1) and
        /// (1,0,0) sharing a vertex give (1,0,1), normalised to about (0.707, 0, 0.707).
        /// </summary>
        public void ComputeSmoothNormals()
        {
            normal = new float[vertex.Length];
            switch (faceType)
            {
                case FaceType.Triangles:
                    for (int i = 0; i < indices.Length; i += 3)
                    {
                        int i0 = 3 * indices[i + 0];
                        int i1 = 3 * indices[i + 1];
                        int i2 = 3 * indices[i + 2];

                        Vector3 p0 = new Vector3(vertex[i0 + 0], vertex[i0 + 1], vertex[i0 + 2]);
                        Vector3 p1 = new Vector3(vertex[i1 + 0], vertex[i1 + 1], vertex[i1 + 2]) - p0;
                        Vector3 p2 = new Vector3(vertex[i2 + 0], vertex[i2 + 1], vertex[i2 + 2]) - p0;

                        Vector3 n = Vector3.Cross(p1, p2); // Se fosse un'eccezione, posizioni collineari
                        float norm = n.Length;
                        if (norm > 0)
                        {
                            n /= norm;

                            // Accumulates; the new array starts at zero.
                            normal[i0 + 0] += n.X;
                            normal[i0 + 1] += n.Y;
                            normal[i0 + 2] += n.Z;

                            normal[i1 + 0] += n.X;
                            normal[i1 + 1] += n.Y;
                            normal[i1 + 2] += n.Z;

                            normal[i2 + 0] += n.X;
                            normal[i2 + 1] += n.Y;
                            normal[i2 + 2] += n.Z;
                        }
                    }
                    // A vertex that no face touched, or whose sum cancels out, keeps a zero normal
                    // because the division is skipped.
                    for (int i = 0; i < normal.Length; i += 3)
                    {
                        Vector3 n = new Vector3(normal[i + 0], normal[i + 1], normal[i + 2]);
                        float norm = n.Length;
                        if (norm > 0)
                        {
                            n /= norm;
                        }

                        normal[i + 0] = n.X;
                        normal[i + 1] = n.Y;
                        normal[i + 2] = n.Z;
                    }
                    break;
                case FaceType.Quads:
                    // Corners 0 and 2 belong to both triangles of the quad and receive two
                    // contributions; corners 1 and 3 receive one.
                    for (int i = 0; i < indices.Length; i += 4)
                    {
                        int i0 = 3 * indices[i + 0];
                        int i1 = 3 * indices[i + 1];
                        int i2 = 3 * indices[i + 2];
                        int i3 = 3 * indices[i + 3];

                        Vector3 p0 = new Vector3(vertex[i0 + 0], vertex[i0 + 1], vertex[i0 + 2]);
                        Vector3 p1 = new Vector3(vertex[i1 + 0], vertex[i1 + 1], vertex[i1 + 2]) - p0;
                        Vector3 p2 = new Vector3(vertex[i2 + 0], vertex[i2 + 1], vertex[i2 + 2]) - p0;
                        Vector3 p3 = new Vector3(vertex[i3 + 0], vertex[i3 + 1], vertex[i3 + 2]) - p0;

                        Vector3 n = Vector3.Cross(p1, p2); // Se fosse un'eccezione, posizioni collineari
                        float norm = n.Length;
                        if (norm > 0)
                        {
                            n /= norm;

                            normal[i0 + 0] += n.X;
                            normal[i0 + 1] += n.Y;
                            normal[i0 + 2] += n.Z;

                            normal[i1 + 0] += n.X;
                            normal[i1 + 1] += n.Y;
                            normal[i1 + 2] += n.Z;

                            normal[i2 + 0] += n.X;
                            normal[i2 + 1] += n.Y;
                            normal[i2 + 2] += n.Z;
                        }

                        n = Vector3.Cross(p2, p3); // Se fosse un'eccezione, posizioni collineari
                        norm = n.Length;
                        if (norm > 0)
                        {
                            n /= norm;

                            normal[i0 + 0] += n.X;
                            normal[i0 + 1] += n.Y;
                            normal[i0 + 2] += n.Z;

                            normal[i2 + 0] += n.X;
                            normal[i2 + 1] += n.Y;
                            normal[i2 + 2] += n.Z;

                            normal[i3 + 0] += n.X;
                            normal[i3 + 1] += n.Y;
                            normal[i3 + 2] += n.Z;
                        }
                    }
                    for (int i = 0; i < normal.Length; i += 3)
                    {
                        Vector3 n = new Vector3(normal[i + 0], normal[i + 1], normal[i + 2]);
                        float norm = n.Length;
                        if (norm > 0)
                        {
                            n /= norm;
                        }

                        normal[i + 0] = n.X;
                        normal[i + 1] = n.Y;
                        normal[i + 2] = n.Z;
                    }
                    break;
            }
        }

        /// <summary>
        /// Half the length of the cross product of two edges from v0: (0,0,0), (2,0,0), (0,2,0)
        /// give |(0,0,4)| / 2 = 2.
        /// </summary>
        float ComputeTriangleArea(ref Vector3 v0, ref Vector3 v1, ref Vector3 v2)
        {
            return Vector3.Cross(v1 - v0, v2 - v0).Length / 2;
        }

        /// <summary>
        /// Sums the length of every segment for Lines objects; any other type returns 0. A segment
        /// from (0,0,0) to (3,4,0) adds 5.
        /// </summary>
        public float ComputeLength()
        {
            float length = 0.0f;

            switch (faceType)
            {
                case FaceType.Lines:
                    for (int i = 0; i < indices.Length; i += 2)
                    {
                        int i0 = 3 * indices[i + 0];
                        int i1 = 3 * indices[i + 1];
                        Vector3 v0 = new Vector3(vertex[i0 + 0], vertex[i0 + 1], vertex[i0 + 2]);
                        Vector3 v1 = new Vector3(vertex[i1 + 0], vertex[i1 + 1], vertex[i1 + 2]);
                        length += (v1 - v0).Length;
                    }
                    break;
            }

            return length;
        }

        /// <summary>
        /// Sums triangle areas; Lines and Points objects return 0.
        /// </summary>
        public float ComputeArea()
        {
            float area = 0.0f;

            switch (faceType)
            {
                case FaceType.Triangles:
                    for (int i = 0; i < indices.Length; i += 3)
                    {
                        int i0 = 3 * indices[i + 0];
                        int i1 = 3 * indices[i + 1];
                        int i2 = 3 * indices[i + 2];
                        Vector3 v0 = new Vector3(vertex[i0 + 0], vertex[i0 + 1], vertex[i0 + 2]);
                        Vector3 v1 = new Vector3(vertex[i1 + 0], vertex[i1 + 1], vertex[i1 + 2]);
                        Vector3 v2 = new Vector3(vertex[i2 + 0], vertex[i2 + 1], vertex[i2 + 2]);
                        area += Vector3.Cross(v1 - v0, v2 - v0).Length / 2;
                    }
                    break;
                case FaceType.Quads:
                    // Quads are split along the 0-2 diagonal: a unit square adds 0.5 + 0.5 = 1.
                    for (int i = 0; i < indices.Length; i += 4)
                    {
                        int i0 = 3 * indices[i + 0];
                        int i1 = 3 * indices[i + 1];
                        int i2 = 3 * indices[i + 2];
                        int i3 = 3 * indices[i + 3];
                        Vector3 v0 = new Vector3(vertex[i0 + 0], vertex[i0 + 1], vertex[i0 + 2]);
                        Vector3 v1 = new Vector3(vertex[i1 + 0], vertex[i1 + 1], vertex[i1 + 2]);
                        Vector3 v2 = new Vector3(vertex[i2 + 0], vertex[i2 + 1], vertex[i2 + 2]);
                        Vector3 v3 = new Vector3(vertex[i3 + 0], vertex[i3 + 1], vertex[i3 + 2]);
                        area += Vector3.Cross(v1 - v0, v2 - v0).Length / 2;
                        area += Vector3.Cross(v2 - v0, v3 - v0).Length / 2;
                    }
                    break;
            }

            return area;
        }

        /// <summary>
        /// Signed volume by the divergence theorem along x: each triangle adds the x component of
        /// its edge cross product times the sum of its corners' x values, and the total is divided
        /// by 6. The result is the enclosed volume only for a closed surface; it is positive when
        /// faces are counter-clockwise seen from outside and negative when reversed.
        /// </summary>
        public float ComputeVolume()
        {
            float volume = 0.0f;

            switch (faceType)
            {
                case FaceType.Triangles:
                    for (int i = 0; i < indices.Length; i += 3)
                    {
                        int i0 = 3 * indices[i + 0];
                        int i1 = 3 * indices[i + 1];
                        int i2 = 3 * indices[i + 2];
                        Vector3 v0 = new Vector3(vertex[i0 + 0], vertex[i0 + 1], vertex[i0 + 2]);
                        Vector3 v1 = new Vector3(vertex[i1 + 0], vertex[i1 + 1], vertex[i1 + 2]);
                        Vector3 v2 = new Vector3(vertex[i2 + 0], vertex[i2 + 1], vertex[i2 + 2]);
                        // Unit cube: triangle (1,0,0), (1,1,0), (1,0,1) has cross x 1 and x-sum 3,
                        // adding 3; both triangles of the x = 1 face add 6, the x = 0 face adds 0,
                        // and the other faces have cross x 0, so 6 / 6 = 1.
                        volume += ((v1.Y - v0.Y) * (v2.Z - v0.Z) - (v1.Z - v0.Z) * (v2.Y - v0.Y)) * (v0.X + v1.X + v2.X);
                    }
                    break;
                case FaceType.Quads:
                    for (int i = 0; i < indices.Length; i += 4)
                    {
                        int i0 = 3 * indices[i + 0];
                        int i1 = 3 * indices[i + 1];
                        int i2 = 3 * indices[i + 2];
                        int i3 = 3 * indices[i + 3];
                        Vector3 v0 = new Vector3(vertex[i0 + 0], vertex[i0 + 1], vertex[i0 + 2]);
                        Vector3 v1 = new Vector3(vertex[i1 + 0], vertex[i1 + 1], vertex[i1 + 2]);
                        Vector3 v2 = new Vector3(vertex[i2 + 0], vertex[i2 + 1], vertex[i2 + 2]);
                        Vector3 v3 = new Vector3(vertex[i3 + 0], vertex[i3 + 1], vertex[i3 + 2]);
                        // The quad's two triangles, (0,1,2) and (0,2,3), are added as in
                        // ComputeArea.
                        volume += ((v1.Y - v0.Y) * (v2.Z - v0.Z) - (v1.Z - v0.Z) * (v2.Y - v0.Y)) * (v0.X + v1.X + v2.X);
                        volume += ((v2.Y - v0.Y) * (v3.Z - v0.Z) - (v2.Z - v0.Z) * (v3.Y - v0.Y)) * (v0.X + v2.X + v3.X);
                    }
                    break;
            }

            return volume / 6.0f;
        }        
    }
}
