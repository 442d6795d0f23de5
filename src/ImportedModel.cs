/*
 * Loads gzip-compressed binary models embedded in the assembly and builds one child mesh object
 * per part under a given parent. Build gets the raw bytes from ReadResource and reads each part's
 * header, vertex data and optional textures in order. It then asks MeshKit for either a textured
 * material or a flat tinted part, and returns each part's colour, emission and outline flag to the
 * caller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace OneShotValuables
{
    // Загрузка встроенных моделей и сборка из них GameObject-деталей.
    internal static class ImportedModel
    {
        /// <summary>
        /// One created part, with the settings read for it, so callers can apply colour, emission
        /// or outlines afterwards.
        /// </summary>
        internal class Part
        {
            public Transform Transform;
            public Color Color;
            public float Emission;
            public bool Outline;
        }

        // Читает встроенный в библиотеку ресурс по имени файла.
        // Ресурс сжат gzip.
        private static byte[] ReadResource(string fileName)
        {
            var asm = typeof(ImportedModel).Assembly;
            string resName = null;
            foreach (var n in asm.GetManifestResourceNames())
            {
                // Manifest names carry prefixes, so the match is a case-insensitive suffix check,
                // and the first match is used.
                if (n.EndsWith(fileName, StringComparison.OrdinalIgnoreCase)) { resName = n; break; }
            }
            if (resName == null)
                throw new System.IO.FileNotFoundException("В DLL нет встроенной модели " + fileName);
            // The whole decompressed resource is held in memory before parsing.
            using (var raw = asm.GetManifestResourceStream(resName))
            using (var gz = new System.IO.Compression.GZipStream(raw, System.IO.Compression.CompressionMode.Decompress))
            using (var ms = new System.IO.MemoryStream())
            {
                gz.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public static List<Part> Build(Transform parent, string fileName, bool noEmission = false)
        {
            var data = ReadResource(fileName);
            var list = new List<Part>();
            using (var br = new System.IO.BinaryReader(new System.IO.MemoryStream(data)))
            {
                // The first four characters must match the expected tag, or loading stops with an
                // exception.
                if (new string(br.ReadChars(4)) != "MVM2")
                    throw new System.IO.InvalidDataException("Неверный формат модели: " + fileName);
                // The part count is a single byte, so a model has at most 255 parts.
                int partCount = br.ReadByte();
                for (int p = 0; p < partCount; p++)
                {
                    // Each part header holds RGB floats, one unread float, glow, a flags byte,
                    // then vertex, index, albedo-byte and emissive-byte counts as 32-bit ints.
                    float r = br.ReadSingle(), g = br.ReadSingle(), b = br.ReadSingle();
                    br.ReadSingle(); // не используется
                    float glow = br.ReadSingle();
                    byte flags = br.ReadByte();
                    int vCount = br.ReadInt32(), idxCount = br.ReadInt32(), texLen = br.ReadInt32(), emisLen = br.ReadInt32();

                    Vector3[] verts = new Vector3[vCount];
                    for (int i = 0; i < vCount; i++) verts[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    Vector3[] normals = new Vector3[vCount];
                    for (int i = 0; i < vCount; i++) normals[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    Vector2[] uvs = new Vector2[vCount];
                    for (int i = 0; i < vCount; i++) uvs[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                    int[] tris = new int[idxCount];
                    // Indices are stored as unsigned 16-bit values, so they reach at most 65535.
                    for (int i = 0; i < idxCount; i++) tris[i] = br.ReadUInt16();
                    // These reads must follow the vertex data in exactly this order, because the
                    // stream is sequential. A zero length means no texture.
                    byte[] albedo = texLen > 0 ? br.ReadBytes(texLen) : null;
                    byte[] emissive = emisLen > 0 ? br.ReadBytes(emisLen) : null;

                    var mesh = new Mesh { name = fileName + "_" + p };
                    mesh.vertices = verts;
                    mesh.normals = normals;
                    mesh.uv = uvs;
                    mesh.triangles = tris;
                    mesh.RecalculateBounds();

                    var tint = new Color(r, g, b, 1f);
                    // The glow value is used as emission strength unless noEmission is set.
                    float emission = noEmission ? 0f : glow;
                    // Flag bit 2 selects a cutout material and bit 1 marks the part for an
                    // outline.
                    bool cutout = (flags & 2) != 0;
                    Transform t;
                    if (albedo != null)
                    {
                        // есть текстура: материал с её цветом и картой свечения
                        var mat = MeshKit.GetTexturedMaterial(fileName + "_" + p, albedo, emissive, cutout, noEmission);
                        t = MeshKit.PartWithMaterial(parent, "Part" + p, mesh, mat);
                    }
                    else
                    {
                        // Without a texture, the part gets the tint and the emission value
                        // directly.
                        t = MeshKit.Part(parent, "Part" + p, mesh, Vector3.zero, Vector3.zero, tint, emission);
                    }
                    // Tint and emission are recorded even for textured parts, whose material was
                    // built from the texture data instead.
                    list.Add(new Part { Transform = t, Color = tint, Emission = emission, Outline = (flags & 1) != 0 });
                }
            }
            return list;
        }
    }
}
