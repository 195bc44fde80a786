// Stand-in for the Unity engine (UnityEngine): meshes, materials, shaders, textures, sprites, audio clips, gradients, curves.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    // Arrays are replaced on every change, never edited in place, so a shallow clone stays independent.
    public class Mesh : Object
    {
        Vector3[] _v = new Vector3[0], _n = new Vector3[0];
        Vector2[] _uv = new Vector2[0];
        Vector4[] _t = new Vector4[0];
        Color[] _c = new Color[0];
        int[][] _sub = { new int[0] };
        public Mesh() { name = ""; }
        public IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Always true here. Unity reports false for meshes imported without read/write access, and
        /// their vertex data then cannot be read from script.
        /// </summary>
        public bool isReadable => true;
        public Bounds bounds { get; set; }
        public int vertexCount => _v.Length;
        public int subMeshCount
        {
            get => _sub.Length;
            set { var s = new int[Math.Max(1, value)][]; for (int i = 0; i < s.Length; i++) s[i] = i < _sub.Length ? _sub[i] : new int[0]; _sub = s; }
        }
        public Vector3[] vertices { get => (Vector3[])_v.Clone(); set => _v = (Vector3[])value.Clone(); }
        public int[] triangles
        {
            get { var l = new List<int>(); foreach (var s in _sub) l.AddRange(s); return l.ToArray(); }
            // Unity rejects indices that reach past the vertex count. This setter stores them
            // without any check, though it still collapses the mesh to one submesh as Unity does.
            set { _sub = new[] { (int[])value.Clone() }; RecalculateBounds(); }
        }
        public void SetVertices(List<Vector3> v) => _v = v.ToArray();
        public void SetNormals(List<Vector3> n) => _n = n.ToArray();
        /// <summary>
        /// Every channel except 0 is silently ignored here. Unity stores UVs for channels 0 through
        /// 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) _uv = uvs.ToArray(); }
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true)
        {
            foreach (int i in t) if (i < 0 || i >= _v.Length) throw new ArgumentException("Mesh.SetTriangles: triangle index out of bounds");
            // Unity refuses a submesh index at or past subMeshCount. This stub instead grows
            // subMeshCount so the index fits, filling the new submeshes with empty index lists.
            if (submesh >= _sub.Length) subMeshCount = submesh + 1;
            var s = (int[][])_sub.Clone(); s[submesh] = t.ToArray(); _sub = s;
            if (calculateBounds) RecalculateBounds();
        }
        public void RecalculateBounds()
        {
            if (_v.Length == 0) { bounds = default; return; }
            Vector3 mn = _v[0], mx = _v[0];
            foreach (var p in _v) { mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p); }
            var b = new Bounds(); b.SetMinMax(mn, mx); bounds = b;
        }
        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[_v.Length];
            foreach (var s in _sub)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    Vector3 f = Vector3.Cross(_v[s[i + 1]] - _v[s[i]], _v[s[i + 2]] - _v[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _n = n;
        }
        // Per-triangle tangents from the UV gradients, orthogonalised against the normals.
        public void RecalculateTangents()
        {
            int c = _v.Length;
            var t = new Vector4[c];
            if (_uv.Length != c || _n.Length != c) { _t = t; return; }
            var tan = new Vector3[c]; var bit = new Vector3[c];
            foreach (var s in _sub)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    int a = s[i], b = s[i + 1], d = s[i + 2];
                    Vector3 e1 = _v[b] - _v[a], e2 = _v[d] - _v[a];
                    Vector2 u1 = _uv[b] - _uv[a], u2 = _uv[d] - _uv[a];
                    float r = u1.x * u2.y - u2.x * u1.y;
                    if (Math.Abs(r) < 1e-12f) continue;
                    r = 1f / r;
                    Vector3 sd = (e1 * u2.y - e2 * u1.y) * r, td = (e2 * u1.x - e1 * u2.x) * r;
                    tan[a] += sd; tan[b] += sd; tan[d] += sd; bit[a] += td; bit[b] += td; bit[d] += td;
                }
            for (int i = 0; i < c; i++)
            {
                Vector3 nn = _n[i], tt = (tan[i] - nn * Vector3.Dot(nn, tan[i])).normalized;
                if (tt == Vector3.zero) tt = Vector3.Cross(nn, Mathf.Abs(nn.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
                t[i] = new Vector4(tt.x, tt.y, tt.z, Vector3.Dot(Vector3.Cross(nn, tt), bit[i]) < 0f ? -1f : 1f);
            }
            _t = t;
        }
        public void CombineMeshes(CombineInstance[] parts, bool mergeSubMeshes = true, bool useMatrices = true)
        {
            var v = new List<Vector3>(); var n = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<Vector4>(); var col = new List<Color>();
            var subs = new List<int[]>(); var merged = new List<int>();
            bool hasN = true, hasUV = true, hasT = true, hasC = true;
            foreach (var p in parts)
            {
                if (p.mesh == null) continue;
                Mesh m = p.mesh; int b = v.Count;
                Matrix4x4 mt = useMatrices ? p.transform : Matrix4x4.identity, nt = mt.inverse.transpose;
                foreach (var x in m._v) v.Add(mt.MultiplyPoint3x4(x));
                hasN &= m._n.Length == m._v.Length; hasUV &= m._uv.Length == m._v.Length; hasT &= m._t.Length == m._v.Length; hasC &= m._c.Length == m._v.Length;
                if (hasN) foreach (var x in m._n) n.Add(nt.MultiplyVector(x).normalized);
                if (hasUV) uv.AddRange(m._uv);
                if (hasT) foreach (var x in m._t) { Vector3 d = mt.MultiplyVector(x).normalized; t.Add(new Vector4(d.x, d.y, d.z, x.w)); }
                if (hasC) col.AddRange(m._c);
                var tri = Array.ConvertAll(m._sub[Math.Min(p.subMeshIndex, m._sub.Length - 1)], i => i + b);
                if (mergeSubMeshes) merged.AddRange(tri); else subs.Add(tri);
            }
            if (indexFormat == IndexFormat.UInt16 && v.Count > 65535)
            {
                Debug.LogError($"Mesh.CombineMeshes: {v.Count} vertices exceed the 16-bit index format");
                return;
            }
            _v = v.ToArray(); _n = hasN ? n.ToArray() : new Vector3[0]; _uv = hasUV ? uv.ToArray() : new Vector2[0];
            _t = hasT ? t.ToArray() : new Vector4[0]; _c = hasC ? col.ToArray() : new Color[0];
            _sub = mergeSubMeshes ? new[] { merged.ToArray() } : subs.Count > 0 ? subs.ToArray() : new[] { new int[0] };
            RecalculateBounds();
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        static readonly string[] common = { "_Color", "_MainTex" };
        static readonly Dictionary<string, string[]> declared = new Dictionary<string, string[]>
        {
            ["Standard"] = new[] { "_Color", "_MainTex", "_Metallic", "_Glossiness", "_BumpMap", "_EmissionColor", "_Cutoff" },
            ["Custom/Piece"] = new[] { "_Color", "_MainTex", "_BumpMap", "_MetallicGlossMap", "_ValueNoise", "_ValueNoiseVertex", "_RippleDistance", "_MoveableObject", "_EmissionColor" },
        };
        internal readonly List<string> names = new List<string>();
        internal readonly HashSet<int> props = new HashSet<int>();
        public static int PropertyToID(string name)
        {
            lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; }
        }
        /// <summary>
        /// Unity returns null for a shader name it cannot find. This stub creates, caches and
        /// returns a shader for any non-null name, declaring only _Color and _MainTex unless the
        /// name is one of the two listed.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (found)
            {
                if (found.TryGetValue(name, out var s) && s != null) return s;
                s = new Shader { name = name };
                foreach (var p in declared.TryGetValue(name, out var d) ? d : common) { s.names.Add(p); s.props.Add(PropertyToID(p)); }
                return found[name] = s;
            }
        }
        public int GetPropertyCount() => names.Count;
        public string GetPropertyName(int i) => names[i];
        /// <summary>
        /// Unity reports each property's declared type. Here the type is guessed from the name's
        /// ending: Color gives Color, Tex or Map gives Texture, anything else gives Float.
        /// </summary>
        public ShaderPropertyType GetPropertyType(int i) =>
            names[i].EndsWith("Color") ? ShaderPropertyType.Color : names[i].EndsWith("Tex") || names[i].EndsWith("Map") ? ShaderPropertyType.Texture : ShaderPropertyType.Float;
    }

    public class Material : Object
    {
        Dictionary<int, object> _p = new Dictionary<int, object>();
        HashSet<string> _k = new HashSet<string>();
        Material _owner;
        static readonly int ColorId = Shader.PropertyToID("_Color"), TexId = Shader.PropertyToID("_MainTex"),
            ScaleId = Shader.PropertyToID("_MainTex_ST"), OffsetId = Shader.PropertyToID("_MainTex_Offset");
        public Material(Shader shader) { this.shader = shader; name = ""; _owner = this; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            _p = new Dictionary<int, object>(source._p); _k = new HashSet<string>(source._k); _owner = this;
        }
        // Copy on write after a shallow clone (Object.Instantiate).
        Dictionary<int, object> P { get { if (_owner != this) { _p = new Dictionary<int, object>(_p); _k = new HashSet<string>(_k); _owner = this; } return _p; } }
        HashSet<string> K { get { var _ = P; return _k; } }
        public Shader shader { get; set; }
        /// <summary>
        /// Unity's setter replaces the keyword set. This one adds the given keywords to those
        /// already enabled, so none are ever removed through it.
        /// </summary>
        public string[] shaderKeywords { get { var a = new string[_k.Count]; _k.CopyTo(a); return a; } set => K.UnionWith(value); }
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(TexId); set => SetTexture(TexId, value); }
        public Vector2 mainTextureScale { get => _p.TryGetValue(ScaleId, out var v) ? (Vector2)v : Vector2.one; set => P[ScaleId] = value; }
        public Vector2 mainTextureOffset { get => _p.TryGetValue(OffsetId, out var v) ? (Vector2)v : Vector2.zero; set => P[OffsetId] = value; }
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => shader != null && shader.props.Contains(id);
        T Get<T>(int id, T def) => _p.TryGetValue(id, out var v) && v is T t ? t : def;
        public void SetColor(int id, Color c) => P[id] = c;
        public Color GetColor(int id) => Get(id, id == ColorId ? Color.white : new Color(0, 0, 0, 0));
        public void SetFloat(string name, float f) => SetFloat(Shader.PropertyToID(name), f);
        public void SetFloat(int id, float f) => P[id] = f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => Get(id, 0f);
        public void SetTexture(string name, Texture t) => SetTexture(Shader.PropertyToID(name), t);
        public void SetTexture(int id, Texture t) => P[id] = t;
        public Texture GetTexture(int id) => Get<Texture>(id, null);
        public void EnableKeyword(string k) => K.Add(k);
        public void DisableKeyword(string k) => K.Remove(k);
    }

    public enum TextureFormat { RGB24, RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32, Default }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        internal Color[] px;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false)
        {
            base.width = width; base.height = height; this.format = format; name = "";
            px = new Color[width * height];
        }
        /// <summary>
        /// Unity clamps or repeats an out-of-range coordinate according to wrapMode. This stub
        /// drops the write instead.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) px[y * width + x] = Fit(c); }
        public Color32[] GetPixels32() => Array.ConvertAll(px, c => (Color32)c);
        public void SetPixels(Color[] c)
        {
            if (c.Length != px.Length) throw new ArgumentException("Texture2D.SetPixels: array size does not match the texture");
            for (int i = 0; i < c.Length; i++) px[i] = Fit(c[i]);
        }
        // An 8-bit format stores each channel clamped to [0, 1] in steps of 1/255; RGB24 has no alpha.
        Color Fit(Color c)
        {
            Color r = (Color32)c;
            if (format == TextureFormat.RGB24) r.a = 1f;
            return r;
        }
        /// <summary>
        /// Unity uploads the pixels to the GPU and, with makeNoLongerReadable, blocks later reads.
        /// Here nothing happens and the texture stays readable.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    Color c = rt != null && sx >= 0 && sy >= 0 && sx < rt.width && sy < rt.height ? rt.px[sy * rt.width + sx] : Color.black;
                    SetPixel(destX + x, destY + y, c);
                }
        }
    }

    // A render target: its pixels are whatever was blitted to it (nothing is drawn).
    public class RenderTexture : Texture
    {
        internal Color[] px;
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            base.width = width; base.height = height; this.depth = depth; this.format = format; name = "";
            px = new Color[width * height];
        }
        /// <summary>
        /// Unity may hand back a pooled texture released earlier, and ReleaseTemporary returns
        /// textures to that pool. This stub always allocates a new one, and releasing does nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new RenderTexture(width, height, depth, format);
        public static void ReleaseTemporary(RenderTexture rt) { }
    }

    public static class Graphics
    {
        // Copies the source's pixels to the target, sampling nearest when the sizes differ.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unity's Blit also leaves dest as the active render target. This stub copies pixels
            // and leaves RenderTexture.active unchanged.
            Color[] src = source is Texture2D t ? t.px : (source as RenderTexture)?.px;
            if (src == null || dest == null) return;
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.px[y * dest.width + x] = src[(y * source.height / dest.height) * source.width + x * source.width / dest.width];
        }
    }

    public static class ImageConversion
    {
        // A real PNG (8-bit RGBA, no filter, zlib-compressed).
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height;
            var raw = new byte[(w * 4 + 1) * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex.px[(h - 1 - y) * w + x];
                    int o = y * (w * 4 + 1) + 1 + x * 4;
                    raw[o] = c.r; raw[o + 1] = c.g; raw[o + 2] = c.b; raw[o + 3] = c.a;
                }
            var z = new System.IO.MemoryStream();
            using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Optimal, true)) zs.Write(raw, 0, raw.Length);
            var png = new System.IO.MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var hdr = new byte[13]; BE(hdr, 0, w); BE(hdr, 4, h); hdr[8] = 8; hdr[9] = 6;
            Chunk(png, "IHDR", hdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }
        static void BE(byte[] b, int o, int v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static void Chunk(System.IO.Stream s, string type, byte[] data)
        {
            var b = new byte[12 + data.Length];
            BE(b, 0, data.Length);
            for (int i = 0; i < 4; i++) b[4 + i] = (byte)type[i];
            data.CopyTo(b, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8 + data.Length; i++) { crc ^= b[i]; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
            BE(b, 8 + data.Length, (int)~crc);
            s.Write(b, 0, b.Length);
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture != null ? texture.name : "" };
    }

    public class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offsetSamples)
        {
            Array.Copy(d, 0, data, offsetSamples * channels, Math.Min(d.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    // Cubic Hermite segments between keys, clamped outside the key range.
    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float s = t1 != t0 ? (v1 - v0) / (t1 - t0) : 0f;
            return new AnimationCurve(new Keyframe(t0, v0, 0f, s), new Keyframe(t1, v1, s, 0f));
        }
    }
}
