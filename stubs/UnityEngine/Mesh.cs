// Stand-in for Unity's UnityEngine.Mesh: vertex data with real normal and bounds recalculation, and the primitives' meshes.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        readonly List<int[]> subMeshes = new List<int[]> { new int[0] };
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles { get => subMeshes.SelectMany(s => s).ToArray(); set { subMeshes.Clear(); subMeshes.Add((int[])value.Clone()); } }
        public int subMeshCount => subMeshes.Count;

        public void SetVertices(IList<Vector3> v) => vertices = v.ToArray();
        /// <summary>
        /// Unity keeps channels 1 to 7 as further UV sets; this stub drops any channel but 0
        /// without error.
        /// </summary>
        public void SetUVs(int channel, IList<Vector2> v) { if (channel == 0) uv = v.ToArray(); }
        public void SetColors(IList<Color> c) => colors = c.ToArray();
        public void SetTriangles(IList<int> tris, int submesh)
        {
            while (subMeshes.Count <= submesh) subMeshes.Add(new int[0]);
            subMeshes[submesh] = tris.ToArray();
        }
        public void Clear()
        {
            verts = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; colors = new Color[0];
            subMeshes.Clear(); subMeshes.Add(new int[0]); bounds = default;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        // each vertex gets the area-weighted sum of its triangles' face normals
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            foreach (var s in subMeshes)
                for (int i = 0; i + 2 < s.Length; i += 3)
                {
                    var f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        // Unity's primitives with their sizes: quad and plane face up the z / y axis, the round ones are built from rings
        internal static Mesh Primitive(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            var v = new List<Vector3>(); var uvs = new List<Vector2>(); var t = new List<int>();
            void Quad(Vector3 o, Vector3 a, Vector3 b)
            {
                int k = v.Count;
                v.AddRange(new[] { o, o + a, o + a + b, o + b });
                uvs.AddRange(new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) });
                t.AddRange(new[] { k, k + 2, k + 1, k, k + 3, k + 2 });
            }
            switch (type)
            {
                case PrimitiveType.Quad: Quad(new Vector3(-0.5f, -0.5f, 0), Vector3.right, Vector3.up); break;
                case PrimitiveType.Plane: Quad(new Vector3(-5f, 0, -5f), Vector3.right * 10f, Vector3.forward * 10f); break;
                case PrimitiveType.Cube:
                    foreach (var d in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        var a = Vector3.Cross(d, System.MathF.Abs(d.y) > 0 ? Vector3.forward : Vector3.up); var b = Vector3.Cross(a, d);
                        Quad((d - a - b) * 0.5f, a, b);
                    }
                    break;
                default:
                    // rings of 12 from pole to pole; capsule and cylinder are 2 high, the sphere 1
                    for (int r = 0; r <= 6; r++)
                        for (int s = 0; s <= 12; s++)
                        {
                            float lat = Mathf.PI * r / 6f, lon = Mathf.PI * 2f * s / 12f, rad = Mathf.Sin(lat) * 0.5f, y = Mathf.Cos(lat) * 0.5f;
                            if (type == PrimitiveType.Capsule && r != 3) y += r < 3 ? 0.5f : -0.5f;
                            if (type == PrimitiveType.Cylinder) { y = r < 3 ? 1f : r > 3 ? -1f : 0f; if (r > 0 && r < 6) rad = 0.5f; }
                            v.Add(new Vector3(Mathf.Cos(lon) * rad, y, Mathf.Sin(lon) * rad)); uvs.Add(new Vector2(s / 12f, 1f - r / 6f));
                            if (r < 6 && s < 12) { int k = r * 13 + s; t.AddRange(new[] { k, k + 1, k + 14, k, k + 14, k + 13 }); }
                        }
                    break;
            }
            m.SetVertices(v); m.SetUVs(0, uvs); m.SetTriangles(t, 0); m.RecalculateNormals();
            return m;
        }
    }
}
