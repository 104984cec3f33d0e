/*
 * Turns prefabs into cached mesh parts and draws them as translucent hologram copies tinted per
 * look. Meshes gathers each enabled, visible mesh renderer under a prefab with a matrix relative
 * to the prefab root, and both GetBounds and AddHologram build on that list. Caches are keyed by
 * the prefab name without any parenthesized suffix, so objects sharing that base name share
 * entries. Look materials and preview materials are made on first request and reused while the
 * cached instance still exists.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CustomStorage
{
    internal static class Visuals
    {
        internal enum Look { Locked, Ready, Target, Blocked, Ghost }

        internal sealed class MeshPart { public Mesh Mesh; public Matrix4x4 Matrix; public int SubMeshes; public Material[] Materials; }

        private static readonly Dictionary<string, List<MeshPart>> MeshCache = new Dictionary<string, List<MeshPart>>();
        private static readonly Dictionary<string, Bounds> BoundsCache = new Dictionary<string, Bounds>();
        private static readonly Dictionary<Look, Material> Materials = new Dictionary<Look, Material>();
        private static int _ghostLayer = -1;

        /// <summary>
        /// Cuts the name at the first '(' unless it is the first character, then trims: "Chest
        /// (Clone)" gives "Chest", while "(x)" stays whole.
        /// </summary>
        internal static string PrefabName(GameObject go)
        {
            string name = go.name;
            int open = name.IndexOf('(');
            return (open > 0 ? name.Substring(0, open) : name).Trim();
        }
        /// <summary>
        /// The list is built once per base name and never refreshed, so later edits to the prefab
        /// are not picked up.
        /// </summary>
        internal static List<MeshPart> Meshes(GameObject prefab)
        {
            string key = PrefabName(prefab);
            if (MeshCache.TryGetValue(key, out var cached)) return cached;
            var list = new List<MeshPart>();
            var skip = new HashSet<Renderer>();
            foreach (var lod in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                var lods = lod.GetLODs();
                // LOD index 0 is the most detailed level; renderers of every later level go into
                // the skip set, so a renderer also listed in a later level is dropped even if it
                // is in level 0.
                for (int i = 1; i < lods.Length; i++) foreach (var r in lods[i].renderers) if (r != null) skip.Add(r);
            }
            // Multiplying by each renderer's local-to-world matrix yields its pose relative to the
            // prefab root, no matter where the prefab sits in the world.
            Matrix4x4 world2local = prefab.transform.worldToLocalMatrix;
            foreach (var mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!mr.enabled || skip.Contains(mr)) continue;
                if (!Visible(mr.transform, prefab.transform)) continue;
                var mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                list.Add(new MeshPart
                {
                    Mesh = mf.sharedMesh,
                    Matrix = world2local * mr.transform.localToWorldMatrix,
                    SubMeshes = Mathf.Max(1, mf.sharedMesh.subMeshCount),
                    Materials = mr.sharedMaterials
                });
            }
            MeshCache[key] = list;
            return list;
        }

        /// <summary>
        /// Walks from t up to root, root included, and fails if any object on the way is inactive
        /// or named "_GhostOnly"; if root is not an ancestor, the walk runs to the top of the
        /// hierarchy.
        /// </summary>
        private static bool Visible(Transform t, Transform root)
        {
            for (Transform c = t; c != null; c = c.parent)
            {
                if (!c.gameObject.activeSelf) return false;
                if (c.name == "_GhostOnly") return false;
                if (c == root) break;
            }
            return true;
        }

        /// <summary>
        /// The box is in prefab-root space and is cached like the mesh list.
        /// </summary>
        internal static Bounds GetBounds(GameObject prefab)
        {
            string key = PrefabName(prefab);
            if (BoundsCache.TryGetValue(key, out var cached)) return cached;
            bool has = false;
            Bounds b = new Bounds();
            foreach (var part in Meshes(prefab))
            {
                Bounds lb = part.Mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign for x, y and z, so i=0 is the minimum
                    // corner and i=7 the maximum; transforming all eight corners keeps a rotated
                    // part enclosed.
                    Vector3 corner = lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 p = part.Matrix.MultiplyPoint3x4(corner);
                    if (!has) { b = new Bounds(p, Vector3.zero); has = true; } else b.Encapsulate(p);
                }
            }
            // With no meshes, a unit cube from y=0 to y=1 over the origin is used.
            if (!has) b = new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one);
            BoundsCache[key] = b;
            return b;
        }

        /// <summary>
        /// Adds one "holo" child per part on the ghost layer with shadows off, and returns the
        /// renderers so SetLook can recolor them later.
        /// </summary>
        internal static List<Renderer> AddHologram(GameObject prefab, Transform parent, Look look)
        {
            if (_ghostLayer < 0) _ghostLayer = LayerMask.NameToLayer("ghost");
            var created = new List<Renderer>();
            Material mat = Get(look);
            foreach (var part in Meshes(prefab))
            {
                var go = new GameObject("holo") { layer = _ghostLayer };
                go.transform.SetParent(parent, false);
                // Column 3 holds the translation; splitting the rest into rotation and lossy scale
                // is exact only when the matrix has no skew.
                go.transform.localPosition = part.Matrix.GetColumn(3);
                go.transform.localRotation = part.Matrix.rotation;
                go.transform.localScale = part.Matrix.lossyScale;
                go.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
                var mr = go.AddComponent<MeshRenderer>();
                SetMaterial(mr, mat, part.SubMeshes);
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                created.Add(mr);
            }
            return created;
        }

        /// <summary>
        /// Compares only the first material, then fills every existing slot with the look's
        /// material.
        /// </summary>
        internal static void SetLook(List<Renderer> renderers, Look look)
        {
            Material mat = Get(look);
            foreach (var r in renderers)
                if (r != null && r.sharedMaterial != mat)
                    SetMaterial(r, mat, r.sharedMaterials.Length);
        }

        private static void SetMaterial(Renderer r, Material mat, int count)
        {
            var mats = new Material[count];
            for (int i = 0; i < count; i++) mats[i] = mat;
            r.sharedMaterials = mats;
        }

        private static readonly Dictionary<Material, Material> PreviewMats = new Dictionary<Material, Material>();
        private static Shader _previewShader;

        /// <summary>
        /// Makes an opaque diffuse copy keeping only the main texture with its tiling, or else the
        /// color, cached per original; if neither shader exists the original is returned uncached.
        /// </summary>
        internal static Material PreviewMaterial(Material orig)
        {
            if (orig == null) return null;
            if (PreviewMats.TryGetValue(orig, out var m) && m != null) return m;
            if (_previewShader == null) _previewShader = Shader.Find("Legacy Shaders/Diffuse") ?? Shader.Find("Standard");
            if (_previewShader == null) return orig;
            m = new Material(_previewShader) { color = Color.white };
            if (orig.HasProperty("_MainTex") && orig.mainTexture != null)
            {
                m.mainTexture = orig.mainTexture;
                m.mainTextureScale = orig.mainTextureScale;
                m.mainTextureOffset = orig.mainTextureOffset;
            }
            else if (orig.HasProperty("_Color"))
            {
                m.color = orig.color;
            }
            PreviewMats[orig] = m;
            return m;
        }

        internal static Material Get(Look look)
        {
            if (Materials.TryGetValue(look, out var m) && m != null) return m;
            m = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default") ?? Shader.Find("Unlit/Transparent"));
            Color tint;
            switch (look)
            {
                case Look.Locked: tint = new Color(0.45f, 0.6f, 0.9f, 0.1f); break;
                case Look.Target: tint = new Color(1f, 0.85f, 0.25f, 0.55f); break;
                case Look.Blocked: tint = new Color(1f, 0.3f, 0.25f, 0.45f); break;
                case Look.Ghost: tint = new Color(0.35f, 0.85f, 1f, 0.45f); break;
                default: tint = new Color(0.35f, 0.8f, 1f, 0.28f); break;
            }
            m.color = tint;
            // 3100 is above Unity's Transparent queue (3000), so holograms draw after ordinary
            // transparent geometry.
            m.renderQueue = 3100;
            Materials[look] = m;
            return m;
        }
    }
}
