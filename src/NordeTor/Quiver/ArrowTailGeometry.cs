/*
 * Builds and caches a clipped copy of a prefab's visible meshes that keeps only the part on one
 * side of a plane across the prefab's local z axis. Get gathers the renderable meshes, measures
 * their combined bounds in prefab space and places the cut at 65% of the z length. It then clips
 * every triangle against that plane and writes new meshes paired with the source materials. Read
 * supplies vertex and index data from the CPU copy or, for unreadable meshes, from GPU buffers
 * decoded through Single. Results stay in a static cache keyed by prefab and direction until
 * Dispose destroys the meshes.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
namespace NordeTor.Quiver
{
    internal static class ArrowTailGeometry
    {
        /// <summary>
        /// Returns the cached Shape for (prefab, forward) or builds one. Every Shape ends up in the
        /// cache, even one with no parts, so a prefab that cannot be clipped is measured only once.
        /// With forward true the low-z side up to the cut is kept; with false the high-z side is
        /// kept.
        /// </summary>
        internal static Shape Get(GameObject prefab, bool forward)
        {
            (GameObject, bool) key = (prefab, forward);
            if (cache.TryGetValue(key, out Shape cached)) return cached;
            Shape shape = new Shape(); bool seen = false;
            List<MeshFilter> filters = new List<MeshFilter>();
            // A filter counts only if it has an enabled MeshRenderer and a mesh, and every
            // transform from it up to, but not including, the prefab root is activeSelf.
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true)) { MeshRenderer renderer = filter.GetComponent<MeshRenderer>(); if (renderer && renderer.enabled && filter.sharedMesh) { bool visible = true; for (Transform t = filter.transform; t && t != prefab.transform; t = t.parent) if (!t.gameObject.activeSelf) visible = false; if (!visible) continue; filters.Add(filter); Bounds b = filter.sharedMesh.bounds;
                        // Maps mesh space into the prefab root's local space, so bounds and
                        // clipped vertices do not depend on where the prefab sits in the world.
                        Matrix4x4 to = prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                        // Bits 0, 1 and 2 of i pick the minus or plus extent on x, y and z, giving
                        // the eight box corners; for example, i = 5 gives (+x, -y, +z). The first
                        // corner seeds the bounds, so the origin is never wrongly included.
                        for (int i = 0; i < 8; i++) { Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)); Vector3 p = to.MultiplyPoint3x4(corner); if (!seen) { shape.Bounds = new Bounds(p, Vector3.zero); seen = true; } else shape.Bounds.Encapsulate(p); } } }
            // If there is no visible mesh, or the z length is under 0.05, clipping is skipped and
            // the Shape has no parts.
            if (!seen || shape.Bounds.size.z < 0.05f) { cache[key] = shape; return shape; }
            // Example: min.z -0.2 and size.z 1.0 give a cut at 0.45 when forward. With max.z 0.8,
            // the cut is at 0.15 when not forward.
            float cut = forward ? shape.Bounds.min.z + shape.Bounds.size.z * 0.65f : shape.Bounds.max.z - shape.Bounds.size.z * 0.65f;
            // Any exception while reading or building, including an unsupported vertex format
            // thrown by Read, reaches the catch below, which destroys every part made so far.
            try { foreach (MeshFilter filter in filters) { Mesh source = filter.sharedMesh;
                    Matrix4x4 to = prefab.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                    Vector3[] p0, n0; Vector2[] u0; List<int[]> groups;
                    Read(source, out p0, out n0, out u0, out groups);
                    Vertex[] v = new Vertex[p0.Length];
                    // Normals use the inverse transpose so that non-uniform scale does not skew
                    // them; they are renormalized afterwards.
                    Matrix4x4 nm = to.inverse.transpose;
                    for (int i = 0; i < v.Length; i++) v[i] = new Vertex { P = to.MultiplyPoint3x4(p0[i]), N = nm.MultiplyVector(n0[i]).normalized, UV = u0[i] };
                    List<Vector3> outPositions = new List<Vector3>(), outNormals = new List<Vector3>();
                    List<Vector2> outUVs = new List<Vector2>();
                    List<int[]> outGroups = new List<int[]>();
                    foreach (int[] group in groups)
                    { List<int> tris = new List<int>();
                        for (int j = 0; j + 2 < group.Length; j += 3)
                        { List<Vertex> input = new List<Vertex>{v[group[j]],v[group[j+1]],v[group[j+2]]}, poly = new List<Vertex>();
                            // Clips one triangle by walking edges a to b. A vertex is kept when it
                            // is inside, and a crossing point is inserted where an edge crosses
                            // the plane. When ai differs from bi, a.z and b.z lie on opposite
                            // sides, so the divisor is never zero; for example, a.z 0, b.z 1 and a
                            // cut at 0.65 give t 0.65. The result has 0, 3 or 4 vertices.
                            for (int k = 0; k < 3; k++) { Vertex a=input[k], b=input[(k+1)%3]; bool ai=forward ? a.P.z<=cut : a.P.z>=cut; bool bi=forward ? b.P.z<=cut : b.P.z>=cut; if(ai)poly.Add(a); if (ai != bi) poly.Add(Vertex.Mix(a,b,(cut-a.P.z)/(b.P.z-a.P.z))); }
                            // Fan-triangulates from the first vertex (three vertices give one
                            // triangle, four give two) and appends fresh, unshared vertices for
                            // each corner.
                            for (int k=1;k+1<poly.Count;k++) foreach (Vertex vv in new[]{poly[0],poly[k],poly[k+1]}) { tris.Add(outPositions.Count); outPositions.Add(vv.P); outNormals.Add(vv.N); outUVs.Add(vv.UV); } }
                        // One group is added per source submesh, even when it is empty, so submesh
                        // indices still line up with the renderer's sharedMaterials.
                        outGroups.Add(tris.ToArray()); }
                    // A filter whose triangles all fall on the cut-away side yields no part.
                    if (outPositions.Count == 0) continue;
                    // Switches to 32-bit indices once the vertex count passes what 16-bit indices
                    // can address.
                    Mesh mesh = new Mesh { name="EldeBex_ArrowTail_"+source.name, indexFormat=outPositions.Count>65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16 };
                    mesh.SetVertices(outPositions); mesh.SetNormals(outNormals); mesh.SetUVs(0, outUVs); mesh.subMeshCount = outGroups.Count; for (int i=0;i<outGroups.Count;i++) mesh.SetTriangles(outGroups[i],i); mesh.RecalculateBounds(); mesh.RecalculateTangents();
                    shape.Parts.Add(new Part { Mesh = mesh, Materials = filter.GetComponent<MeshRenderer>().sharedMaterials }); } }
            catch (System.Exception e) { foreach (Part part in shape.Parts) Object.Destroy(part.Mesh); shape.Parts.Clear(); Plugin.Instance?.Warn("Could not build headless arrow visual for "+prefab.name+": "+e.Message); }
            // Bounds become the union of the clipped meshes' bounds, which are already in prefab
            // space. If no part survived, the pre-clip bounds remain.
            if (shape.Parts.Count > 0) { shape.Bounds = shape.Parts[0].Mesh.bounds; foreach (Part part in shape.Parts) shape.Bounds.Encapsulate(part.Mesh.bounds); }
            cache[key] = shape; return shape;
        }
        /// <summary>
        /// Fills positions, normals and UVs with one entry per vertex, plus one index array per
        /// submesh, so Get can index them together.
        /// </summary>
        private static void Read(Mesh mesh, out Vector3[] positions, out Vector3[] normals, out Vector2[] uv, out List<int[]> groups)
        {
            groups = new List<int[]>();
            if (mesh.isReadable) { positions=mesh.vertices; normals=mesh.normals; uv=mesh.uv;
                // Missing normals or UVs come back as shorter arrays; zero-filled arrays replace
                // them so that indexing by vertex stays in range.
                if (normals.Length != positions.Length) normals = new Vector3[positions.Length];
                if (uv.Length != positions.Length) uv = new Vector2[positions.Length];
                for (int i=0;i<mesh.subMeshCount;i++) groups.Add(mesh.GetIndices(i)); return; }
            // Holds the raw bytes of each vertex stream, fetched once and shared by all attributes
            // stored in that stream.
            Dictionary<int,byte[]> streams = new Dictionary<int,byte[]>();
            // Reads an attribute into a flat array of `minimum` floats per vertex. A missing
            // attribute yields zeros. Components beyond the attribute's dimension stay zero, and
            // components past `minimum` are ignored.
            float[] native(UnityEngine.Rendering.VertexAttribute attribute,int minimum)
            { if (!mesh.HasVertexAttribute(attribute)) return new float[mesh.vertexCount*minimum];
                UnityEngine.Rendering.VertexAttributeFormat format=mesh.GetVertexAttributeFormat(attribute);
                int size=format==UnityEngine.Rendering.VertexAttributeFormat.Float32?4:format==UnityEngine.Rendering.VertexAttributeFormat.UNorm16 || format==UnityEngine.Rendering.VertexAttributeFormat.SNorm16 || format==UnityEngine.Rendering.VertexAttributeFormat.Float16?2:format==UnityEngine.Rendering.VertexAttributeFormat.UNorm8 || format==UnityEngine.Rendering.VertexAttributeFormat.SNorm8?1:0;
                if(size==0)throw new System.InvalidOperationException("Unsupported native vertex format for "+attribute);
                int stream=mesh.GetVertexAttributeStream(attribute),stride=mesh.GetVertexBufferStride(stream),offset=mesh.GetVertexAttributeOffset(attribute),dimension=mesh.GetVertexAttributeDimension(attribute);
                if(!streams.TryGetValue(stream,out byte[] data)){using(UnityEngine.GraphicsBuffer buffer=mesh.GetVertexBuffer(stream)){data=new byte[mesh.vertexCount*stride];buffer.GetData(data);}streams[stream]=data;}
                float[] values=new float[mesh.vertexCount*minimum];
                // Example: with stride 32, offset 12 and size 4, component 1 of vertex 2 is read
                // at 2*32+12+4 = 80.
                for(int i=0;i<mesh.vertexCount;i++)for(int d=0;d<System.Math.Min(minimum,dimension);d++)values[i*minimum+d]=Single(i*stride+offset+d*size,format,data);
                return values; }
            float[] x=native(UnityEngine.Rendering.VertexAttribute.Position,3),n=native(UnityEngine.Rendering.VertexAttribute.Normal,3),u=native(UnityEngine.Rendering.VertexAttribute.TexCoord0,2);
            positions=new Vector3[mesh.vertexCount];normals=new Vector3[mesh.vertexCount];uv=new Vector2[mesh.vertexCount];
            for(int i=0;i<mesh.vertexCount;i++){positions[i]=new Vector3(x[i*3],x[i*3+1],x[i*3+2]);normals[i]=new Vector3(n[i*3],n[i*3+1],n[i*3+2]);uv[i]=new Vector2(u[i*2],u[i*2+1]);}
            using(UnityEngine.GraphicsBuffer idx=mesh.GetIndexBuffer()){
                // Adding baseVertex to each index in the submesh's slice, which starts at
                // indexStart, makes the indices absolute.
                if(mesh.indexFormat==UnityEngine.Rendering.IndexFormat.UInt16){ushort[] raw=new ushort[idx.count];idx.GetData(raw);for(int g=0;g<mesh.subMeshCount;g++){var d=mesh.GetSubMesh(g);int[] tri=new int[d.indexCount];for(int i=0;i<tri.Length;i++)tri[i]=raw[d.indexStart+i]+d.baseVertex;groups.Add(tri);}}
                else{int[] raw=new int[idx.count];idx.GetData(raw);for(int g=0;g<mesh.subMeshCount;g++){var d=mesh.GetSubMesh(g);int[] tri=new int[d.indexCount];for(int i=0;i<tri.Length;i++)tri[i]=raw[d.indexStart+i]+d.baseVertex;groups.Add(tri);}}}
        }
        private static float Single(int at,UnityEngine.Rendering.VertexAttributeFormat format,byte[] data)
        {
            if(format==UnityEngine.Rendering.VertexAttributeFormat.Float32) return System.BitConverter.ToSingle(data,at);
            if(format==UnityEngine.Rendering.VertexAttributeFormat.UNorm8) return data[at]/255f;
            // The clamp maps the extra negative code -128 to -1 rather than slightly below it.
            if(format==UnityEngine.Rendering.VertexAttributeFormat.SNorm8) return System.Math.Max(-1,(sbyte)data[at]/127f);
            if(format==UnityEngine.Rendering.VertexAttributeFormat.UNorm16) return System.BitConverter.ToUInt16(data,at)/65535f;
            if(format==UnityEngine.Rendering.VertexAttributeFormat.SNorm16) return System.Math.Max(-1,System.BitConverter.ToInt16(data,at)/32767f);
            // Decodes a half float with a sign bit, a 5-bit exponent and a 10-bit mantissa.
            // Exponent 0 is subnormal and 31 is infinity or NaN. For example, 0x3C00 has exponent
            // 15 and mantissa 0, which gives 1.0.
            ushort half=System.BitConverter.ToUInt16(data,at);int exponent=(half>>10)&31,mantissa=half&1023;float result=exponent==0 ? (float)(mantissa*System.Math.Pow(2,-24)) : exponent==31 ? (mantissa==0 ? float.PositiveInfinity : float.NaN) : (float)((1+mantissa/1024d)*System.Math.Pow(2,exponent-15));return (half&32768)==0 ? result : -result;
        }
        /// <summary>
        /// Destroys every mesh that Get built and empties the cache.
        /// </summary>
        internal static void Dispose() { foreach (Shape shape in cache.Values) foreach (Part part in shape.Parts) Object.Destroy(part.Mesh); cache.Clear(); }
        private static readonly Dictionary<(GameObject, bool), Shape> cache = new Dictionary<(GameObject, bool), Shape>();
        internal sealed class Shape { internal Bounds Bounds; internal readonly List<Part> Parts = new List<Part>(); }
        internal sealed class Part { internal Mesh Mesh; internal Material[] Materials; }
        /// <summary>
        /// Interpolates position, normal and UV at the same t, renormalizing the normal because a
        /// lerp of unit vectors is shorter than unit length.
        /// </summary>
        private struct Vertex { internal Vector3 P,N; internal Vector2 UV; internal static Vertex Mix(Vertex a,Vertex b,float t){return new Vertex{P=Vector3.Lerp(a.P,b.P,t),N=Vector3.Lerp(a.N,b.N,t).normalized,UV=Vector2.Lerp(a.UV,b.UV,t)};} }
    }
}
