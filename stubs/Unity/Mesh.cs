// Stand-in for the Unity engine: Mesh data (vertices, normals, uv, sub-mesh triangles, bounds, GPU buffer read-back), MeshFilter.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine;

public sealed partial class Mesh : Object
{
    Vector3[] verts = Array.Empty<Vector3>(), norms = Array.Empty<Vector3>();
    Vector2[] uvs = Array.Empty<Vector2>();
    Color32[] cols = Array.Empty<Color32>();
    BoneWeight[] weights = Array.Empty<BoneWeight>();
    Matrix4x4[] poses = Array.Empty<Matrix4x4>();
    List<int[]> subs = new() { Array.Empty<int>() };

    public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
    public bool isReadable { get; private set; } = true;
    public Bounds bounds { get; set; }
    public int vertexCount => verts.Length;

    T[] Read<T>(T[] a)
    {
        if (isReadable) return (T[])a.Clone();
        Debug.LogError("Not allowed to access vertices on mesh '" + name + "' (isReadable is false)");
        return Array.Empty<T>();
    }
    public Vector3[] vertices { get => Read(verts); set => verts = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
    public Vector3[] normals { get => Read(norms); set => norms = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
    public Vector2[] uv { get => Read(uvs); set => uvs = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }
    public Color32[] colors32 { get => Read(cols); set => cols = (Color32[])(value ?? Array.Empty<Color32>()).Clone(); }
    public BoneWeight[] boneWeights { get => Read(weights); set => weights = (BoneWeight[])(value ?? Array.Empty<BoneWeight>()).Clone(); }
    public Matrix4x4[] bindposes { get => Read(poses); set => poses = (Matrix4x4[])(value ?? Array.Empty<Matrix4x4>()).Clone(); }
    public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
    public void SetNormals(List<Vector3> v) => normals = v.ToArray();
    /// <summary>
    /// Only channel 0 is stored here, and any other channel is silently ignored, unlike Unity,
    /// which fills the matching UV channel.
    /// </summary>
    public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uv = v.ToArray(); }

    public int subMeshCount
    {
        get => subs.Count;
        set { while (subs.Count > value) subs.RemoveAt(subs.Count - 1); while (subs.Count < value) subs.Add(Array.Empty<int>()); }
    }
    public int[] triangles { get => Read(subs.SelectMany(s => s).ToArray()); set { subs = new() { Checked(value) }; RecalculateBounds(); } }
    public int[] GetIndices(int submesh) => Read(subs[submesh]);
    public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true) { subs[submesh] = Checked(tris); if (calculateBounds) RecalculateBounds(); }
    int[] Checked(int[] tris)
    {
        tris ??= Array.Empty<int>();
        if (tris.Length % 3 != 0 || tris.Any(i => i < 0 || i >= verts.Length)) throw new ArgumentException("Mesh.triangles: out of bounds or not a multiple of 3");
        if (indexFormat == IndexFormat.UInt16 && verts.Length > 65536) throw new ArgumentException("Mesh.triangles: 16-bit indices cannot address " + verts.Length + " vertices");
        return (int[])tris.Clone();
    }
    public SubMeshDescriptor GetSubMesh(int index)
    {
        int start = 0; for (int i = 0; i < index; i++) start += subs[i].Length;
        return new SubMeshDescriptor(start, subs[index].Length);
    }

    public void RecalculateBounds()
    {
        if (verts.Length == 0) { bounds = default; return; }
        Vector3 min = verts[0], max = verts[0];
        foreach (Vector3 v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        Bounds b = default; b.SetMinMax(min, max); bounds = b;
    }
    public void RecalculateNormals()
    {
        var n = new Vector3[verts.Length];
        foreach (int[] s in subs)
            for (int i = 0; i + 2 < s.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
            }
        norms = n.Select(v => v.normalized).ToArray();
    }
    /// <summary>
    /// Does nothing in this stub, unlike Unity, which computes tangents from the mesh's positions,
    /// normals and uv.
    /// </summary>
    public void RecalculateTangents() { }
    internal override void AfterClone() { subs = subs.Select(s => (int[])s.Clone()).ToList(); isReadable = true; }

    // Read-back layout: one interleaved stream 0 holding the present position, normal and uv attributes, all Float32.
    static readonly VertexAttribute[] order = { VertexAttribute.Position, VertexAttribute.Normal, VertexAttribute.TexCoord0 };
    int Count(VertexAttribute a) => a switch { VertexAttribute.Position => verts.Length, VertexAttribute.Normal => norms.Length, VertexAttribute.TexCoord0 => uvs.Length, _ => 0 };
    /// <summary>
    /// Only position, normal and TexCoord0 can count as present here, so colors32 and boneWeights
    /// never show up as vertex attributes or in the vertex buffer, unlike Unity, which reports and
    /// stores them.
    /// </summary>
    public bool HasVertexAttribute(VertexAttribute a) => Count(a) > 0 && Count(a) == verts.Length;
    /// <summary>
    /// Always reports Float32 here, unlike Unity, which returns the format the attribute is really
    /// stored in.
    /// </summary>
    public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute a) => VertexAttributeFormat.Float32;
    public int GetVertexAttributeDimension(VertexAttribute a) => !HasVertexAttribute(a) ? 0 : a == VertexAttribute.TexCoord0 ? 2 : 3;
    public int GetVertexAttributeStream(VertexAttribute a) => HasVertexAttribute(a) ? 0 : -1;
    public int GetVertexAttributeOffset(VertexAttribute a)
    {
        int offset = 0; foreach (VertexAttribute o in order) { if (o == a) return HasVertexAttribute(a) ? offset : -1; offset += 4 * GetVertexAttributeDimension(o); }
        return -1;
    }
    public int GetVertexBufferStride(int stream) => stream == 0 ? order.Sum(a => 4 * GetVertexAttributeDimension(a)) : 0;
    public GraphicsBuffer GetVertexBuffer(int stream)
    {
        var floats = new List<float>();
        for (int i = 0; i < verts.Length; i++)
        {
            floats.AddRange(new[] { verts[i].x, verts[i].y, verts[i].z });
            if (HasVertexAttribute(VertexAttribute.Normal)) floats.AddRange(new[] { norms[i].x, norms[i].y, norms[i].z });
            if (HasVertexAttribute(VertexAttribute.TexCoord0)) floats.AddRange(new[] { uvs[i].x, uvs[i].y });
        }
        var bytes = new byte[floats.Count * 4]; Buffer.BlockCopy(floats.ToArray(), 0, bytes, 0, bytes.Length);
        return new GraphicsBuffer(bytes, verts.Length, GetVertexBufferStride(stream));
    }
    public GraphicsBuffer GetIndexBuffer()
    {
        int[] all = subs.SelectMany(s => s).ToArray();
        byte[] bytes = indexFormat == IndexFormat.UInt16 ? all.SelectMany(i => BitConverter.GetBytes((ushort)i)).ToArray() : all.SelectMany(BitConverter.GetBytes).ToArray();
        return new GraphicsBuffer(bytes, all.Length, indexFormat == IndexFormat.UInt16 ? 2 : 4);
    }
}

public sealed partial class GraphicsBuffer : IDisposable
{
    readonly byte[] data;
    internal GraphicsBuffer(byte[] data, int count, int stride) { this.data = data; this.count = count; this.stride = stride; }
    public int count { get; }
    public int stride { get; }
    public void GetData(Array target) => Buffer.BlockCopy(data, 0, target, 0, Math.Min(data.Length, Buffer.ByteLength(target)));
    /// <summary>
    /// Does nothing here, unlike Unity, where Dispose releases the buffer's graphics memory.
    /// </summary>
    public void Dispose() { }
}

public partial struct BoneWeight
{
    public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    public float weight0, weight1, weight2, weight3;
}

public sealed partial class MeshFilter : Component
{
    public Mesh sharedMesh { get; set; }
}
