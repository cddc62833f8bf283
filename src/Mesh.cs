/*
 * Reads a Wavefront OBJ text file into a list of Object3D instances and a name-to-Material table,
 * and draws them. Init goes through the file line by line, collecting the raw positions, texture
 * coordinates and normals of the current object. It turns each face corner into an output vertex,
 * reusing one when the same position, normal and UV values come back, so each object ends with
 * flat per-vertex arrays and an index list. An "o" line, or the end of the file, finishes the
 * current object; "mtllib" lines fill the material table through LoadMaterialLibrary, and "usemtl"
 * lines pick from it. Display then calls each finished object's own Display.
 */
using System;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using System.Collections.Generic;

namespace StreetViewMapper
{
    public class Mesh
    {
        /// <summary>
        /// Objects in the order their "o" lines appear; Init appends to it and Release empties it.
        /// </summary>
        public List<Object3D> objects = new List<Object3D>();
        /// <summary>
        /// Materials keyed by their "newmtl" name; a second material with a name already present
        /// makes Dictionary.Add throw.
        /// </summary>
        public Dictionary<string, Material> materials = new Dictionary<string, Material>();

        /// <summary>
        /// Key used to merge face corners within one object: two corners share an output vertex
        /// only when position index, normal index and both UV values are equal, compared by the
        /// struct's default field-by-field equality.
        /// </summary>
        struct UniqueVertexIndex
        {
            public int vertex;
            public int normal;
            public float tu;
            public float tv;

            /// <summary>
            /// The texture number is accepted but not stored, so two corners with different texture
            /// numbers but identical UV values give equal keys.
            /// </summary>
            public UniqueVertexIndex(int vertex, int texture, int normal, float tu, float tv)
            {
                this.vertex = vertex;
                this.normal = normal;
                this.tu = tu;
                this.tv = tv;
            }
        }

        /// <summary>
        /// Adds to objects and materials rather than replacing them, so Release must run first to
        /// reload. The first data line must be an "o" line, because the per-object lists only exist
        /// after one; lines starting with a character no branch tests, such as "#", are ignored.
        /// Numbers are parsed with the invariant culture, so decimals use a dot.
        /// </summary>
        public void Init(string filename)
        {
            System.Diagnostics.Trace.WriteLine(String.Format("Loading mesh: {0}", filename));
            using (System.IO.StreamReader f = new System.IO.StreamReader(filename))
            {
                string s = "";
                string[] sa;
                string[] isa;
                Object3D o = null;
                List<float> vertex = null;
                List<float> normal = null;
                List<float> texture = null;
                List<float> realvertex = null;
                List<float> realnormal = null;
                List<float> realtexture = null;
                List<int> indices = null;
                // The bases are the 1-based OBJ numbers of the first position, texture and normal
                // of the current object, and the next numbers are those of the next line of each
                // kind. OBJ numbering is global across the file, while the lists here restart for
                // each object.
                int vertexBase = 1, textureBase = 1, normalBase = 1, nextNormal = 1, nextTexture = 1, nextVertex = 1, idx = 0;
                // Running totals of the output arrays over all finished objects, used only by the
                // final trace line.
                int tva = 0, tvt = 0, tvn = 0;
                // Maps a corner key to its slot in the current object's output arrays; it is
                // cleared for each object so slots restart at zero.
                Dictionary<UniqueVertexIndex, int> indexPool = new Dictionary<UniqueVertexIndex, int>();
                // Once the file is exhausted ReadLine returns null, but the loop runs one more
                // time while an object is pending, so that the s == null branch below stores it
                // and then breaks.
                while ((s = f.ReadLine()) != null || o != null)
                {
                    // Whitespace-only lines are skipped here, before any test reads s[0].
                    if (s != null && s.Trim().Length == 0)
                    {
                        continue;
                    }

                    if (s == null || s[0] == 'o')
                    {
                        // Stores the finished object, moving its collected lists into the Object3D
                        // arrays.
                        if (o != null)
                        {
                            System.Diagnostics.Trace.WriteLine(String.Format("\t\tIn file  : {0} vertices, {1} texture coordinates, {2} normals", vertex.Count / 3, texture.Count / 2, normal.Count / 3));
                            System.Diagnostics.Trace.WriteLine(String.Format("\t\tUnindexed: {0} vertices, {1} texture coordinates, {2} normals", realvertex.Count / 3, realtexture.Count / 2, realnormal.Count / 3));
                            // Faces were read, so the merged per-corner arrays are used and the
                            // indices refer to them.
                            if (indices.Count > 0)
                            {
                                o.vertex = realvertex.ToArray();
                                o.texture = realtexture.ToArray();
                                o.normal = realnormal.ToArray();
                                o.indices = indices.ToArray();
                            }
                            else if (o.faceType == Object3D.FaceType.Points)
                            {
                                // With no faces the raw positions are drawn as points with one
                                // index each: 4 positions give indices 0, 1, 2, 3.
                                o.vertex = vertex.ToArray();
                                o.texture = texture.ToArray();
                                o.normal = normal.ToArray();
                                o.indices = new int[vertex.Count / 3];
                                for (int k = 0; k < vertex.Count; k += 3)
                                {
                                    o.indices[k / 3] = k / 3;
                                }
                            }
                            objects.Add(o);

                            // The next object's numbering starts after every line of each kind
                            // seen so far: if the first object had 8 "v" lines, the next object's
                            // first "v" is number 9 and vertexBase becomes 9.
                            vertexBase = nextVertex;
                            textureBase = nextTexture;
                            normalBase = nextNormal;
                            tva += o.vertex.Length / 3;
                            tvt += o.texture.Length / 2;
                            tvn += o.normal.Length / 3;
                        }

                        if (s == null)
                        {
                            break;
                        }

                        o = new Object3D();
                        // The name is the second token, so an "o" line must carry one.
                        sa = s.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        o.name = sa[1];
                        // Stays Points unless a face line sets another type.
                        o.faceType = Object3D.FaceType.Points;
                        System.Diagnostics.Trace.WriteLine(String.Format("\tLoading: {0}", o.name));
                        vertex = new List<float>();
                        normal = new List<float>();
                        texture = new List<float>();
                        realvertex = new List<float>();
                        realnormal = new List<float>();
                        realtexture = new List<float>();
                        indices = new List<int>();
                        // idx is the next output slot to hand out in this object.
                        idx = 0;
                        indexPool.Clear();
                    }
                    else if (s[0] == 'v' && s[1] == 't')
                    {
                        // Two floats per entry; only u and v are read.
                        sa = s.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        texture.Add(Single.Parse(sa[1], System.Globalization.CultureInfo.InvariantCulture));
                        texture.Add(Single.Parse(sa[2], System.Globalization.CultureInfo.InvariantCulture));
                        nextTexture++;
                    }
                    else if (s[0] == 'v' && s[1] == 'n')
                    {
                        // Three floats per entry, x, y and z.
                        sa = s.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        normal.Add(Single.Parse(sa[1], System.Globalization.CultureInfo.InvariantCulture));
                        normal.Add(Single.Parse(sa[2], System.Globalization.CultureInfo.InvariantCulture));
                        normal.Add(Single.Parse(sa[3], System.Globalization.CultureInfo.InvariantCulture));
                        nextNormal++;
                    }
                    else if (s[0] == 'v')
                    {
                        // Three floats per entry; only x, y and z are read.
                        sa = s.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        vertex.Add(Single.Parse(sa[1], System.Globalization.CultureInfo.InvariantCulture));
                        vertex.Add(Single.Parse(sa[2], System.Globalization.CultureInfo.InvariantCulture));
                        vertex.Add(Single.Parse(sa[3], System.Globalization.CultureInfo.InvariantCulture));
                        nextVertex++;
                    }
                    else if (s[0] == 'f')
                    {
                        sa = s.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        // The tokens after "f" are the corners and i is their count: "f 1 2 3"
                        // gives i = 3.
                        for (int i = sa.Length - 1, k = 0; k < i; k++)
                        {
                            int textureNumber = 0, normalNumber = 0;
                            // Corner forms "v", "v/t", "v//n" and "v/t/n" are read; in "5//2" the
                            // middle part is empty, so hasTexture is false while hasNormal is
                            // true.
                            isa = sa[k + 1].Split(new char[] { '/' });
                            bool hasTexture = (isa.Length > 1) && (isa[1].Trim().Length > 0);
                            bool hasNormal = (isa.Length > 2) && (isa[2].Trim().Length > 0);
                            int vertexNumber = Int32.Parse(isa[0]);
                            if (hasTexture)
                            {
                                textureNumber = Int32.Parse(isa[1]);
                            }
                            if (hasNormal)
                            {
                                normalNumber = Int32.Parse(isa[2]);
                            }

                            // Normalizzazione dell'indice
                            int vi = vertexNumber - vertexBase;
                            // Subtracting the base turns a file-wide number into an index into
                            // this object's list: with textureBase 5, texture number 7 gives ti =
                            // 2, whose UV values are texture[4] and texture[5].
                            int ti = textureNumber - textureBase;
                            int ni = normalNumber - normalBase;

                            // When a corner has no texture, ti is -textureBase and is never read,
                            // because the guard skips the lookup.
                            UniqueVertexIndex uvi = new UniqueVertexIndex(vi, ti, ni, hasTexture ? texture[2 * ti] : 0.0f, hasTexture ? texture[2 * ti + 1] : 0.0f);

                            // Indice riscritto
                            int ui = vi;

                            // Aggiunta all'elenco globale delle coppie
                            if (!indexPool.TryGetValue(uvi, out ui))
                            {
                                // A key not seen before: the raw values are copied into the output
                                // arrays and the key gets the next slot.
                                realvertex.Add(vertex[vi * 3 + 0]);
                                realvertex.Add(vertex[vi * 3 + 1]);
                                realvertex.Add(vertex[vi * 3 + 2]);
                                // Texture and normal values are appended only when the corner has
                                // them, so these arrays stay aligned with realvertex only when
                                // every corner of the object uses the same form.
                                if (hasTexture)
                                {
                                    realtexture.Add(texture[ti * 2 + 0]);
                                    realtexture.Add(texture[ti * 2 + 1]);
                                }
                                if (hasNormal)
                                {
                                    realnormal.Add(normal[ni * 3 + 0]);
                                    realnormal.Add(normal[ni * 3 + 1]);
                                    realnormal.Add(normal[ni * 3 + 2]);
                                }
                                // Assigns and returns in one step: the first new key gets 0, the
                                // next 1, and so on.
                                ui = indexPool[uvi] = idx++;
                            }
                            // A repeated corner adds only an index: two triangles sharing an edge
                            // add 6 indices but 4 output vertices.
                            indices.Add(ui);
                        }
                        // The token count sets the draw type: 2 corners give Lines, 3 Triangles, 4
                        // Quads, and other counts leave it unchanged. The last face line decides,
                        // so faces within one object should have one size.
                        switch (sa.Length)
                        {
                            case 3:
                                o.faceType = Object3D.FaceType.Lines;
                                break;
                            case 4:
                                o.faceType = Object3D.FaceType.Triangles;
                                break;
                            case 5:
                                o.faceType = Object3D.FaceType.Quads;
                                break;
                        }
                    }
                    else if (s[0] == 'm' && s.StartsWith("mtllib", StringComparison.InvariantCultureIgnoreCase))
                    {
                        sa = s.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        if (sa.Length > 1)
                        {
                            // The library path is the OBJ file's directory joined by a backslash
                            // to the given name; a material must be loaded before the "usemtl"
                            // line that names it.
                            LoadMaterialLibrary(System.IO.Path.GetDirectoryName(filename) + "\\" + sa[1]);
                        }
                    }
                    else if (s[0] == 'u')
                    {
                        if (s.StartsWith("usemtl", StringComparison.InvariantCultureIgnoreCase))
                        {
                            sa = s.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                            if (sa.Length > 1)
                            {
                                string mtlname = sa[1];
                                // The out argument writes straight into o.material; names not in
                                // the table get a fresh default Material instead of an error.
                                if (!materials.TryGetValue(mtlname, out o.material))
                                {
                                    o.material = new Material();
                                }
                            }
                        }
                    }
                }
                // Totals over every stored object, summed as each object was finished.
                System.Diagnostics.Trace.WriteLine(String.Format("\tCumulated  : {0} vertices, {1} texture coordinates, {2} normals", tva, tvt, tvn));
            }
        }

        /// <summary>
        /// Reads an MTL file with the same store-on-next-or-end pattern as Init: a "newmtl" line,
        /// or the end of the file, initialises and stores the pending material. Only "newmtl", "Kd"
        /// and "map_Kd" lines are read; others are ignored. A "Kd" or "map_Kd" line must follow a
        /// "newmtl" line, since it writes into the pending material.
        /// </summary>
        void LoadMaterialLibrary(string filename)
        {
            System.Diagnostics.Trace.WriteLine(String.Format("\tLoading mesh material: {0}", filename));
            using (System.IO.StreamReader f = new System.IO.StreamReader(filename))
            {
                string s = "";
                string[] sa;
                Material material = null;
                while ((s = f.ReadLine()) != null || material != null)
                {
                    if (s == null || s.StartsWith("newmtl", StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (material != null)
                        {
                            switch (material.materialType)
                            {
                                case Material.MaterialType.Diffuse:
                                    System.Diagnostics.Trace.WriteLine(String.Format("\t\t\tDiffuse  : {0}, {1}, {2}", material.diffuseColor.X, material.diffuseColor.Y, material.diffuseColor.Z));
                                    break;
                                case Material.MaterialType.Texture:
                                    System.Diagnostics.Trace.WriteLine(String.Format("\t\t\tTexture  : {0} ({1})", material.name, material.textureFileName));
                                    break;
                            }
                            // Init runs only after all of a material's lines are read, so it sees
                            // the final colour and texture path.
                            material.Init();
                            materials.Add(material.name, material);
                        }

                        if (s == null)
                        {
                            break;
                        }

                        material = new Material();
                        sa = s.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        material.name = sa[1];
                        System.Diagnostics.Trace.WriteLine(String.Format("\t\tLoading material: {0}", material.name));
                    }
                    else if (s.StartsWith("Kd", StringComparison.InvariantCultureIgnoreCase))
                    {
                        sa = s.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        // Alpha is fixed at 1; only the three colour components come from the
                        // file.
                        material.diffuseColor = new Vector4(Single.Parse(sa[1], System.Globalization.CultureInfo.InvariantCulture), Single.Parse(sa[2], System.Globalization.CultureInfo.InvariantCulture), Single.Parse(sa[3], System.Globalization.CultureInfo.InvariantCulture), 1.0f);
                    }
                    else if (s.StartsWith("map_Kd", StringComparison.InvariantCultureIgnoreCase))
                    {
                        sa = s.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        // Uses the same directory joining as "mtllib", and switches the material
                        // to the texture type whatever any "Kd" line set.
                        material.textureFileName = System.IO.Path.GetDirectoryName(filename) + "\\" + sa[1];
                        material.materialType = Material.MaterialType.Texture;
                    }
                }
            }            
        }

        /// <summary>
        /// Only empties the two collections.
        /// </summary>
        public void Release()
        {
            objects.Clear();
            materials.Clear();
        }

        public void Display()
        {
            Display(false, false);
        }

        /// <summary>
        /// onlyFaces skips objects drawn as Lines or Points; forceShowingAllObject draws objects
        /// even when their showObject is false.
        /// </summary>
        public void Display(bool onlyFaces, bool forceShowingAllObject)
        {
            if (onlyFaces)
            {
                foreach (Object3D o in objects)
                {
                    if ((o.faceType == Object3D.FaceType.Triangles) || (o.faceType == Object3D.FaceType.Quads))
                    {
                        if (forceShowingAllObject || o.showObject)
                        {
                            o.Display();
                        }
                    }
                }
            }
            else
            {
                foreach (Object3D o in objects)
                {
                    if (forceShowingAllObject || o.showObject)
                    {
                        o.Display();
                    }
                }
            }
        }
    }
}
