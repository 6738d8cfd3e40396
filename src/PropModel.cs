using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace CalsaRia;

/// <summary>
/// Reads a "model.bvb" mesh file into parts: each part has a name, Unity mesh and materials, and
/// the file's Size vector is kept. It then builds a visuals hierarchy that shares those meshes and
/// materials. The reader checks every count against fixed bounds, and it rejects a bad header,
/// out-of-range triangle indices or trailing bytes.
/// </summary>
internal sealed class PropModel
{
    private sealed class Part
    {
        internal readonly string Name;
        internal readonly Mesh Mesh;
        internal readonly Material[] Materials;

        internal Part(string name, Mesh mesh, Material[] materials)
        {
            Name = name;
            Mesh = mesh;
            Materials = materials;
        }
    }

    private readonly List<Part> parts;
    internal readonly Vector3 Size;

    private PropModel(Vector3 size, List<Part> parts)
    {
        Size = size;
        this.parts = parts;
    }

    internal static PropModel Load(string folder, bool lantern = false,
        string textureFolder = null)
    {
        PropTextures textures = new(textureFolder ?? folder, lantern);
        using BinaryReader file = new(File.OpenRead(Path.Combine(folder, "model.bvb")));
        // The file order is: 4-byte tag, Size vector, UInt16 part count, then for each part a
        // UInt16-prefixed UTF-8 name, materials, vertices and one index list per material.
        if (Encoding.ASCII.GetString(file.ReadBytes(4)) != "BVB1")
            throw new InvalidDataException($"Invalid Briririx mesh header: {folder}");

        Vector3 size = ReadVector(file);
        List<Part> parts = new();
        int partCount = CheckCount(file.ReadUInt16(), 1, 16, "parts");
        for (int i = 0; i < partCount; i++)
        {
            string name = Encoding.UTF8.GetString(file.ReadBytes(
                CheckCount(file.ReadUInt16(), 1, 400, "name")));
            int materialCount = CheckCount(file.ReadUInt16(), 1, 20, "materials");
            Material[] materials = new Material[materialCount];
            // Material records sit in the stream before the vertex block, so they must be read
            // fully here for the later reads to stay aligned.
            for (int m = 0; m < materialCount; m++) materials[m] = textures.ReadMaterial(file);

            // Each vertex takes 32 bytes: position, normal and UV as eight floats.
            int vertexCount = CheckCount(file.ReadInt32(), 3, 64000, "vertices");
            Vector3[] vertices = new Vector3[vertexCount], normals = new Vector3[vertexCount];
            Vector2[] uvs = new Vector2[vertexCount];
            for (int v = 0; v < vertexCount; v++)
            {
                vertices[v] = ReadVector(file);
                normals[v] = ReadVector(file);
                uvs[v] = new Vector2(file.ReadSingle(), file.ReadSingle());
            }
            Mesh mesh = new() { name = "Briririx " + name };
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.subMeshCount = materialCount;
            for (int s = 0; s < materialCount; s++)
            {
                // An index count of zero is allowed and leaves that submesh empty; any other count
                // must be a multiple of three.
                int indexCount = CheckCount(file.ReadInt32(), 0, 190000, "indices");
                if (indexCount % 3 != 0) throw new InvalidDataException("Non-triangular Briririx mesh.");
                int[] indices = new int[indexCount];
                for (int t = 0; t < indexCount; t++)
                    indices[t] = CheckCount(file.ReadInt32(), 0, vertexCount - 1, "triangle index");
                // Bounds are skipped per submesh and computed once after all submeshes are set.
                mesh.SetTriangles(indices, s, false);
            }
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            parts.Add(new Part(name, mesh, materials));
        }
        if (file.BaseStream.Position != file.BaseStream.Length)
            throw new InvalidDataException($"Unexpected data after the Briririx mesh: {folder}");
        return new PropModel(size, parts);
    }

    internal void AddTo(Transform parent, int layer)
    {
        // PillowFlex finds this child by the name "Briririx Visuals".
        GameObject visuals = new("Briririx Visuals") { layer = layer };
        visuals.transform.SetParent(parent, false);
        foreach (Part source in parts)
        {
            GameObject visual = new(source.Name) { layer = layer };
            visual.transform.SetParent(visuals.transform, false);
            visual.AddComponent<MeshFilter>().sharedMesh = source.Mesh;
            visual.AddComponent<MeshRenderer>().sharedMaterials = source.Materials;
        }
    }

    private static Vector3 ReadVector(BinaryReader reader)
    {
        return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }

    /// <summary>
    /// Both bounds are inclusive, and the value comes back so a check can wrap a read; a part count
    /// of 0 throws "Invalid Briririx parts: 0".
    /// </summary>
    private static int CheckCount(int value, int minimum, int maximum, string name)
    {
        if (value < minimum || value > maximum)
            throw new InvalidDataException($"Invalid Briririx {name}: {value}");
        return value;
    }
}
