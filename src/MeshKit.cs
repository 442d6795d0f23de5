/*
 * Builds simple low-poly meshes and materials at runtime and attaches them to new GameObjects.
 * Every shape helper reduces to Lathe, which sweeps a radius/height profile around the Y axis.
 * Meshes and materials are memoized in static dictionaries keyed by formatted parameters, so equal
 * keys share one instance for the rest of the session. Part gets its material from GetMaterial,
 * which starts from CreateBase. BaseMaterial must be assigned before then if it is to serve as the
 * template when the Standard shader is absent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace OneShotValuables
{
    // запекает мешей для ценностей на рантайме
    internal static class MeshKit
    {
        /// <summary>
        /// Keyed by the string each shape helper formats. A hit returns the stored mesh even if the
        /// other Lathe arguments differ, so a key must encode every input that changes the
        /// geometry.
        /// </summary>
        private static readonly Dictionary<string, Mesh> MeshCache = new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, Material> MatCache = new Dictionary<string, Material>();
        /// <summary>
        /// Template copied by CreateBase only when the Standard shader cannot be found.
        /// </summary>
        public static Material BaseMaterial;
        private static bool LoggedShader;

        /// <summary>
        /// Square root of one half: with four segments and a 45° offset the corners land at (±0.5,
        /// ±0.5), so the unit box is exactly 1 × 1 before Box scales it by width and depth.
        /// </summary>
        private const float BoxR = 0.70710677f;
        /// <summary>
        /// Sweeps the profile (r[k], y[k]) around the Y axis in seg steps, starting at
        /// angOffsetDeg. Each pair of consecutive profile points and each angular step form a quad
        /// split into two triangles. A 4-point profile with seg 8 gives up to 48 triangles, and a
        /// capped cylinder keeps 32 once the degenerate ones are dropped. y needs at least r.Length
        /// entries. Fewer than two profile points, or a seg of 0, give an empty mesh.
        /// </summary>
        public static Mesh Lathe(string key, float[] r, float[] y, int seg, float angOffsetDeg, Vector3 scale)
        {
            Mesh cached;
            if (MeshCache.TryGetValue(key, out cached)) return cached;

            var verts = new List<Vector3>();
            var tris = new List<int>();
            float step = 2f * Mathf.PI / seg;
            float offset = angOffsetDeg * Mathf.Deg2Rad;

            for (int k = 0; k < r.Length - 1; k++)
            {
                for (int i = 0; i < seg; i++)
                {
                    float a = offset + i * step;
                    float a2 = a + step;
                    Vector3 p1 = P(r[k], y[k], a, scale), p2 = P(r[k + 1], y[k + 1], a, scale);
                    Vector3 p3 = P(r[k + 1], y[k + 1], a2, scale), p4 = P(r[k], y[k], a2, scale);
                    // A profile point with radius 0 collapses two quad corners into one, so one of
                    // these two triangles has no area and AddTri drops it, leaving caps and tips
                    // as plain fans.
                    AddTri(verts, tris, p1, p2, p3);
                    AddTri(verts, tris, p1, p3, p4);
                }
            }

            var mesh = new Mesh();
            mesh.name = key;
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            // UVs projected onto the XZ plane
            var uvs = new Vector2[verts.Count];
            // Uses the scaled positions, so points on a vertical wall share the same UV at every
            // height and textures streak down the sides.
            for (int i = 0; i < uvs.Length; i++)
                uvs[i] = new Vector2(verts[i].x, verts[i].z);
            mesh.uv = uvs;
            // Because AddTri never shares vertices between triangles, the recalculated normals are
            // per face and the shape renders faceted.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            MeshCache[key] = mesh;
            return mesh;
        }

        private static Vector3 P(float r, float y, float a, Vector3 scale)
        {
            return new Vector3(r * Mathf.Cos(a) * scale.x, y * scale.y, r * Mathf.Sin(a) * scale.z);
        }

        /// <summary>
        /// Appends three fresh vertices per triangle instead of reusing indices. A triangle whose
        /// edge cross product has squared length below 1e-12, meaning near-zero area, is skipped.
        /// </summary>
        private static void AddTri(List<Vector3> verts, List<int> tris, Vector3 a, Vector3 b, Vector3 c)
        {
            if (Vector3.Cross(b - a, c - a).sqrMagnitude < 1e-12f) return;
            int s = verts.Count;
            verts.Add(a); verts.Add(b); verts.Add(c);
            tris.Add(s); tris.Add(s + 1); tris.Add(s + 2);
        }

        /// <summary>
        /// Unit square prism centered on the origin, scaled to w × h × d. The profile runs from the
        /// bottom center out to the corner radius, up the side, then back to the top center. With
        /// topScale 0.5 the top face is half as wide and deep as the bottom.
        /// </summary>
        public static Mesh Box(float w, float h, float d, float topScale = 1f)
        {
            return Lathe(string.Format("box_{0:F3}_{1:F3}_{2:F3}_{3:F2}", w, h, d, topScale),
                new[] { 0f, BoxR, BoxR * topScale, 0f }, new[] { -0.5f, -0.5f, 0.5f, 0.5f}, 4, 45f,
                new Vector3(w, h, d));
        }

        public static Mesh Cyl(float radius, float height, int seg = 8, float topScale = 1f)
        {
            return Lathe(string.Format("cyl_{0:F3}_{1:F3}_{2}_{3:F2}", radius, height, seg, topScale),
                new[] { 0f, radius, radius * topScale, 0f}, new[] { -height / 2f, -height / 2f, height / 2f, height / 2f }, seg, 0f,
                Vector3.one);
        }

        public static Mesh Cone(float radius, float height, int seg = 8)
        {
            return Lathe(string.Format("cone_{0:F3}_{1:F3}_{2}", radius, height, seg),
                new[] { 0f, radius, 0f }, new[] { -height / 2f, -height / 2f, height / 2f }, seg, 0f, Vector3.one);
        }

        /// <summary>
        /// Double-ended prism: a straight body with a pointed tip at each end, total height body +
        /// 2 × tip. For body 1 and tip 0.5 the profile spans y = -1 to 1.
        /// </summary>
        public static Mesh Crystal(float radius, float body, float tip, int seg = 6)
        {
            return Lathe(string.Format("crystal_{0:F3}_{1:F3}_{2:F3}_{3}", radius, body, tip, seg),
                new[] { 0f, radius, radius, 0f },
                new[] { -body / 2f - tip, -body / 2f, body / 2f, body / 2f + tip }, seg, 0f, Vector3.one);
        }

        public static Mesh Sphere(float radius, int seg = 10)
        {
            string key = string.Format("sphere_{0:F3}_{1}", radius, seg);
            // rings from -90 to 90 with 30° steps
            var r = new float[7];
            var y = new float[7];
            for (int i = 0; i < 7; i++)
            {
                float a = (-90f + i * 30f) * Mathf.Deg2Rad;
                r[i] = Mathf.Max(0f, radius * Mathf.Cos(a));
                y[i] = radius * Mathf.Sin(a);
            }
            // Forcing exactly zero radius at the poles collapses those rings to a point, so the
            // polar triangles degenerate, are dropped, and the sphere closes.
            r[0] = 0f; r[6] = 0f;
            return Lathe(key, r, y, seg, 0f, Vector3.one);
        }

        /// <summary>
        /// SetParent with false makes pos and euler local to parent.
        /// </summary>
        public static Transform Group(Transform parent, string name, Vector3 pos, Vector3 euler)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localEulerAngles = euler;
            return go.transform;
        }

        /// <summary>
        /// Same placement as Group, plus a mesh and renderer. Parts whose color and emission round
        /// to the same key share one material instance.
        /// </summary>
        public static Transform Part(Transform parent, string name, Mesh mesh, Vector3 pos, Vector3 euler, Color color, float emission = 0f)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localEulerAngles = euler;
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = GetMaterial(color, emission);
            mr.shadowCastingMode = ShadowCastingMode.On;
            mr.receiveShadows = true;
            return go.transform;
        }

        public static Transform Part(Transform parent, string name, Mesh mesh, Vector3 pos, Color color, float emission = 0f)
        {
            return Part(parent, name, mesh, pos, Vector3.zero, color, emission);
        }

        public static Transform PartWithMaterial(Transform parent, string name, Mesh mesh, Material mat)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.On;
            mr.receiveShadows = true;
            return go.transform;
        }

        // Material with an embedded PNG texture (and optional emission map); cached per key
        public static Material GetTexturedMaterial(string key, byte[] png, byte[] emisPng, bool cutout, bool noEmission)
        {
            Material cached;
            // Only key decides a hit: a later call with the same key returns the first material,
            // whatever png or flags it passes.
            if (MatCache.TryGetValue("tex_" + key, out cached) && cached != null) return cached;
            Material mat = CreateBase();
            mat.name = "MV_tex_" + key;
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);

            // The 2 × 2 size is a placeholder that LoadImage resizes to the decoded image; no
            // mipmaps are created.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.LoadImage(png);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Repeat;
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);

            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.15f);
            // Alpha-test setup: pixels with alpha below the 0.5 cutoff are discarded. Queue 2450
            // is Unity's AlphaTest queue, drawn after opaque geometry.
            if (cutout)
            {
                if (mat.HasProperty("_Mode")) mat.SetFloat("_Mode", 1f); // cutout
                if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", 0.5f);
                mat.EnableKeyword("_ALPHATEST_ON");
                mat.renderQueue = 2450;
            }
            // reset emission (it may be carried over from the source material)
            mat.DisableKeyword("_EMISSION");
            foreach (var f in new[] { "_EmissionColor", "_EmissiveColor" })
                if (mat.HasProperty(f)) mat.SetColor(f, Color.black);
            if (emisPng != null && !noEmission)
            {
                var etex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                etex.LoadImage(emisPng);
                etex.filterMode = FilterMode.Point;
                mat.EnableKeyword("_EMISSION");
                mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", etex);
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.white * 0.6f);
            }
            MatCache["tex_" + key] = mat;
            return mat;
        }

        public static Material GetMaterial(Color color, float emission)
        {
            // Alpha is not in the key and channels are rounded to two decimals, so (1, 0.5, 0) and
            // (1, 0.501, 0) share one material.
            string key = string.Format("{0:F2}_{1:F2}_{2:F2}_{3:F2}", color.r, color.g, color.b, emission);
            Material cached;
            if (MatCache.TryGetValue(key, out cached) && cached != null) return cached;

            Material mat = CreateBase();
            mat.name = "MV_" + key;
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", color);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);

            // remove textures and others from material sample
            foreach (var f in new[] { "_MainTex", "_BaseMap", "_BumpMap", "_NormalMap", "_MetallicGlossMap", "_OcclusionMap", "_EmissionMap" })
                if (mat.HasProperty(f)) mat.SetTexture(f, null);

            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0.15f);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.25f);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", 0.25f);
            // Emission is cleared first so a copied template keeps none of its own glow. It is
            // re-enabled below only for positive emission.
            foreach (var f in new[] { "_EmissionColor", "_EmissiveColor", "_EmissionTint" })
                if (mat.HasProperty(f)) mat.SetColor(f, Color.black);
            if (mat.HasProperty("_EmissionIntensity")) mat.SetFloat("_EmissionIntensity", 0f);
            mat.DisableKeyword("_EMISSION");

            if (!LoggedShader)
            {
                LoggedShader = true;
                try
                {
                    var sh = mat.shader;
                    var sb = new System.Text.StringBuilder();
                    for (int i = 0; i < sh.GetPropertyCount(); i++) sb.Append(sh.GetPropertyName(i)).Append(' ');
                    Debug.Log("[MV] шейдер материала: " + sh.name + " | свойства: " + sb);
                }
                catch (Exception) { }
            }

            if (emission > 0f)
            {
                mat.EnableKeyword("_EMISSION");
                mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                // Emission scales the base color: color (1, 0.5, 0) with emission 2 gives RGB (2,
                // 1, 0), an HDR value brighter than the albedo.
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", color * emission);
            }
            MatCache[key] = mat;
            return mat;
        }

        /// <summary>
        /// Returns a fresh material on each call for the caller to configure. Order of preference:
        /// the Standard shader, then a copy of BaseMaterial if it exposes _Color or _BaseColor,
        /// then the first shader found in the listed chain.
        /// </summary>
        private static Material CreateBase()
        {
            // Standard shader: predictable color/metallic/emission and no original textures
            var standard = Shader.Find("Standard");
            if (standard != null)
            {
                Debug.Log("[MV] материал на шейдере Standard");
                return new Material(standard);
            }
            // fallbacks
            Debug.Log("[MV] Standard не найден, беру материал образца");
            if (BaseMaterial != null)
            {
                var copy = new Material(BaseMaterial);
                // A copy without a color property could not be tinted, so it is destroyed rather
                // than returned.
                if (copy.HasProperty("_Color") || copy.HasProperty("_BaseColor")) return copy;
                UnityEngine.Object.Destroy(copy);
            }
            var shader = Shader.Find("Standard") ?? Shader.Find("Universal Render Pipeline/Lit") ??
                         Shader.Find("HDRP/Lit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default");
            return shader != null ? new Material(shader) : new Material(BaseMaterial);
        }

        /// <summary>
        /// Builds an axis-aligned box in root's local space around every MeshFilter below root,
        /// inactive ones included. Returns false with zero bounds when no filter has a mesh.
        /// </summary>
        public static bool GetModelBounds(Transform root, out Bounds bounds)
        {
            bounds = new Bounds(Vector3.zero, Vector3.zero);
            bool any = false;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                var lb = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z, so i = 5 (binary 101)
                    // gives center + (+ex, -ey, +ez).
                    Vector3 corner = lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Each corner goes mesh-local to world to root-local, so intermediate
                    // rotations and scales count, and rotated boxes can enlarge the result.
                    Vector3 local = root.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    // The first corner seeds the box so the origin is not swept in unless a mesh
                    // reaches it.
                    if (!any) { bounds = new Bounds(local, Vector3.zero); any = true; }
                    else bounds.Encapsulate(local);
                }
            }
            return any;
        }
    }
}
