/*
 * Builds meshes from vertices placed through a matrix stack and groups them by material into child
 * renderer objects. MeshBuilder transforms each point and normal as it is added, so later stack
 * changes never move earlier vertices; its matrix is the part-set frame times its own local stack.
 * PartSet keeps one MeshBuilder per material plus its own frame stack, and hands the current frame
 * to a builder each time the indexer fetches it. Emit turns the builders into meshes and clears
 * everything for the next part.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Sledding.Visual
{
    /// Mesh assembly with a transform stack. Normals use the inverse
    /// transpose, and mirrored transforms flip the winding.
    internal sealed class MeshBuilder
    {
        public readonly List<Vector3> Vertices = new List<Vector3>(256);
        public readonly List<Vector3> Normals = new List<Vector3>(256);
        public readonly List<Vector2> UVs = new List<Vector2>(256);
        public readonly List<int> Triangles = new List<int>(512);

        private readonly Stack<Matrix4x4> _stack = new Stack<Matrix4x4>();
        private Matrix4x4 _base = Matrix4x4.identity;   // part-set frame
        private Matrix4x4 _local = Matrix4x4.identity;  // assembly stack
        private Matrix4x4 _m = Matrix4x4.identity;      // _base * _local
        /// <summary>
        /// Both are recomputed by Recalc together with _m.
        /// </summary>
        private Matrix4x4 _n = Matrix4x4.identity;
        private bool _flip;

        public void SetBase(Matrix4x4 m)
        {
            // An equal frame skips the inverse and determinant recalculation.
            if (m == _base) return;
            _base = m;
            Recalc();
        }

        public void Push(Matrix4x4 m)
        {
            _stack.Push(_local);
            // Post-multiplying applies m in the current local space, so a nested push sits inside
            // its parent's position and rotation.
            _local = _local * m;
            Recalc();
        }

        public void Push(Vector3 pos, Quaternion rot)
        {
            Push(Matrix4x4.TRS(pos, rot, Vector3.one));
        }

        public void Pop()
        {
            // An unbalanced Pop resets the local stack to identity rather than throwing.
            _local = _stack.Count > 0 ? _stack.Pop() : Matrix4x4.identity;
            Recalc();
        }

        private void Recalc()
        {
            _m = _base * _local;
            // The inverse transpose keeps normals perpendicular under non-uniform scale. A
            // negative determinant means an odd number of mirrored axes, e.g. scale (-1, 1, 1).
            _n = _m.inverse.transpose;
            _flip = _m.determinant < 0f;
        }

        public int Add(Vector3 p, Vector3 n, Vector2 uv)
        {
            // The returned index is local to this builder and must only be passed to this
            // builder's Tri and Quad.
            Vertices.Add(_m.MultiplyPoint3x4(p));
            var nn = _n.MultiplyVector(n);
            float len = nn.magnitude;
            // Renormalises after the transform; a zero or near-zero normal falls back to up.
            Normals.Add(len > 1e-8f ? nn / len : Vector3.up);
            UVs.Add(uv);
            return Vertices.Count - 1;
        }

        public void Tri(int a, int b, int c)
        {
            Triangles.Add(a);
            // Swapping b and c keeps triangles front-facing after a mirror has reversed their
            // order.
            if (_flip) { Triangles.Add(c); Triangles.Add(b); }
            else { Triangles.Add(b); Triangles.Add(c); }
        }

        public void Quad(int a, int b, int c, int d)
        {
            // Both triangles share the a-c diagonal, so a, b, c, d must go around the quad in
            // order.
            Tri(a, b, c);
            Tri(a, c, d);
        }

        public bool IsEmpty => Triangles.Count == 0;

        public Mesh ToMesh(string name)
        {
            var mesh = new Mesh { name = name };
            // 16-bit indices top out at 65535, so above 65000 vertices the mesh switches to
            // 32-bit.
            if (Vertices.Count > 65000)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(Vertices);
            mesh.SetNormals(Normals);
            mesh.SetUVs(0, UVs);
            // Passing true recalculates the bounds from the vertices.
            mesh.SetTriangles(Triangles, 0, true);
            // Custom/Piece and other surface shaders want tangents -
            // generated from UVs.
            mesh.RecalculateTangents();
            return mesh;
        }

        public void Clear()
        {
            Vertices.Clear();
            Normals.Clear();
            UVs.Clear();
            Triangles.Clear();
        }
    }

    /// One mesh builder per material. Emit creates a child object for every
    /// non-empty builder and then resets the set.
    internal sealed class PartSet
    {
        private readonly List<Material> _mats = new List<Material>();
        private readonly List<MeshBuilder> _builders = new List<MeshBuilder>();
        private readonly Stack<Matrix4x4> _stack = new Stack<Matrix4x4>();
        private Matrix4x4 _current = Matrix4x4.identity;

        /// <summary>
        /// Builders are matched by reference, and null is a valid key. Each fetch stamps the
        /// current frame on the builder, so a builder held across a Push or Pop keeps the old frame
        /// until it is fetched again.
        /// </summary>
        public MeshBuilder this[Material mat]
        {
            get
            {
                MeshBuilder b = null;
                for (int i = 0; i < _mats.Count; i++)
                    if (ReferenceEquals(_mats[i], mat)) { b = _builders[i]; break; }
                if (b == null) { b = new MeshBuilder(); _mats.Add(mat); _builders.Add(b); }
                b.SetBase(_current);
                return b;
            }
        }

        public void Push(Matrix4x4 m)
        {
            _stack.Push(_current);
            _current = _current * m;
        }

        public void Push(Vector3 pos, Quaternion rot)
        {
            Push(Matrix4x4.TRS(pos, rot, Vector3.one));
        }

        /// <summary>
        /// A negative scale component here makes the builders flip their winding.
        /// </summary>
        public void Push(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            Push(Matrix4x4.TRS(pos, rot, scale));
        }

        public void Pop() { _current = _stack.Count > 0 ? _stack.Pop() : Matrix4x4.identity; }

        public void Emit(Transform parent, string name)
        {
            for (int i = 0; i < _builders.Count; i++)
            {
                var b = _builders[i];
                var mat = _mats[i];
                if (b.IsEmpty) continue;
                // Removes every Sled_ in the material name, so Sled_Wood under the name Runner
                // gives Runner_Wood; a null material gives a _Mat suffix.
                var matName = mat != null ? mat.name.Replace("Sled_", "") : "Mat";
                var go = new GameObject(name + "_" + matName);
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = b.ToMesh(go.name);
                Renderer r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                r.receiveShadows = true;
            }
            // The builders are dropped rather than reused, so the next part starts from empty
            // builders and an identity frame.
            _mats.Clear();
            _builders.Clear();
            _stack.Clear();
            _current = Matrix4x4.identity;
        }
    }
}
