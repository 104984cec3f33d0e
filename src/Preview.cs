/*
 * Keeps a private scene for the design window. A root object holds copies of a layout's meshes on
 * a spare layer, 9000 m up, with a disabled camera and two directional lights culled to that
 * layer. Rebuild creates these objects on first use, replaces the root's children and records
 * their combined bounds. Render does nothing until Rebuild has run once. It frames the bounds from
 * the current yaw and briefly switches on the root, the lights and a flat ambient. It then draws
 * into a 640×480 texture and restores everything. Texture stays null until the first Render.
 */
using UnityEngine;

namespace CustomStorage
{
    // A design rendered on a layer of its own, far above the world, for the design window to show. The camera
    // stays switched off and is rendered by hand into the texture.
    internal static class Preview
    {
        /// <summary>
        /// −1 means no layer has been picked yet. The first pick is cached for the session.
        /// </summary>
        private static int _layer = -1;

        private static GameObject _root, _camGo;
        private static Camera _cam;
        private static Light _key, _fill;
        private static RenderTexture _rt;
        private static Bounds _bounds;
        private static float _yaw = 35f;

        internal static Texture Texture => _rt;

        private static int Layer()
        {
            if (_layer >= 0) return _layer;
            // Searches downward from 31 for a layer with no name, stopping at 8 because Unity's
            // built-in layers occupy 0–7. If every layer is named, it falls back to 31 and shares
            // it.
            for (int i = 31; i >= 8; i--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) return _layer = i;
            return _layer = 31;
        }

        private static void Ensure()
        {
            if (_root != null) return;
            int layer = Layer();

            _root = new GameObject("CyroFen_Preview");
            Object.DontDestroyOnLoad(_root);
            _root.transform.position = new Vector3(0f, 9000f, 0f);
            // The root stays inactive except inside Render, so its meshes never show up in the
            // game's own cameras.
            _root.SetActive(false);

            _camGo = new GameObject("CyroFen_PreviewCamera");
            Object.DontDestroyOnLoad(_camGo);
            _cam = _camGo.AddComponent<Camera>();
            // Disabled so Unity never renders it on its own. Render calls Camera.Render
            // explicitly.
            _cam.enabled = false;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.11f, 0.13f, 0.17f, 1f);
            _cam.cullingMask = 1 << layer;
            _cam.fieldOfView = 30f;
            _cam.nearClipPlane = 0.1f;
            _cam.farClipPlane = 300f;
            _cam.renderingPath = RenderingPath.Forward;
            _cam.allowHDR = false;
            _cam.allowMSAA = true;

            _key = MakeLight("key", Quaternion.Euler(40f, -35f, 0f), 1.15f);
            _fill = MakeLight("fill", Quaternion.Euler(20f, 150f, 0f), 0.45f);
        }

        private static Light MakeLight(string name, Quaternion rot, float intensity)
        {
            var go = new GameObject("CyroFen_Preview_" + name);
            Object.DontDestroyOnLoad(go);
            go.transform.rotation = rot;
            var l = go.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = intensity;
            l.color = new Color(1f, 0.96f, 0.9f);
            l.shadows = LightShadows.None;
            // Culled to the preview layer and kept inactive between renders, so these lights never
            // affect the game world.
            l.cullingMask = 1 << Layer();
            go.SetActive(false);
            return l;
        }

        // Lay the parts out with their game meshes.
        internal static void Rebuild(Layout.Result r)
        {
            Ensure();
            // Object.Destroy is deferred until later in the frame, so the old children are still
            // present while this call runs.
            for (int i = _root.transform.childCount - 1; i >= 0; i--) Object.Destroy(_root.transform.GetChild(i).gameObject);

            // A unit cube at the origin is the bounds to frame when r is null or no prefab
            // resolves.
            _bounds = new Bounds(Vector3.zero, Vector3.one);
            if (r == null) return;

            int layer = Layer();
            bool first = true;
            foreach (var p in r.Parts)
            {
                var prefab = BlueprintPiece.PrefabFor(p.Prefab);
                // Parts whose prefab can't be found get no object and don't count toward the
                // bounds.
                if (prefab == null) continue;

                // Each new object gets the layer itself, because a child's layer is not inherited
                // from its parent.
                var piece = new GameObject(p.Prefab) { layer = layer };
                piece.transform.SetParent(_root.transform, false);
                piece.transform.localPosition = p.Pos;
                piece.transform.localRotation = Quaternion.Euler(0f, p.Yaw, 0f);

                foreach (var mesh in Visuals.Meshes(prefab))
                {
                    var go = new GameObject("mesh") { layer = layer };
                    go.transform.SetParent(piece.transform, false);
                    // The mesh matrix is split into parts. Column 3 is the translation, and
                    // rotation and lossyScale give the rest.
                    go.transform.localPosition = mesh.Matrix.GetColumn(3);
                    go.transform.localRotation = mesh.Matrix.rotation;
                    go.transform.localScale = mesh.Matrix.lossyScale;

                    go.AddComponent<MeshFilter>().sharedMesh = mesh.Mesh;
                    var mr = go.AddComponent<MeshRenderer>();
                    var mats = new Material[mesh.SubMeshes];
                    for (int i = 0; i < mats.Length; i++)
                    {
                        // When there are more submeshes than materials, the last material is
                        // reused. With 3 submeshes and 2 materials, indices 0, 1 and 1 are used.
                        // With no usable material, the ghost look is used.
                        var src = mesh.Materials != null && mesh.Materials.Length > 0 ? mesh.Materials[Mathf.Min(i, mesh.Materials.Length - 1)] : null;
                        mats[i] = Visuals.PreviewMaterial(src) ?? Visuals.Get(Visuals.Look.Ghost);
                    }
                    mr.sharedMaterials = mats;
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                }

                // Prefab bounds are rotated by the part's yaw and then moved to its position in
                // root-local space. The first part replaces the default cube, and later parts are
                // encapsulated.
                var b = Layout.Rotate(Visuals.GetBounds(prefab), p.Yaw);
                b.center += p.Pos;
                if (first) { _bounds = b; first = false; } else _bounds.Encapsulate(b);
            }
        }

        internal static void Spin(float degrees) => _yaw += degrees;

        internal static void Render(float dt, bool autoSpin)
        {
            if (_root == null) return;

            if (_rt == null)
            {
                _rt = new RenderTexture(640, 480, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
                _rt.Create();
            }

            // Auto-spin turns the model 12 degrees per second.
            if (autoSpin) _yaw += dt * 12f;

            var look = _root.transform.position + _bounds.center;
            // Backs off until a sphere of radius |extents| fits the 30° field of view, plus 2%
            // margin. For extents magnitude 2: 2 / sin 15° ≈ 7.73, × 1.02 ≈ 7.88 m. The radius
            // never goes below 0.5.
            float dist = Mathf.Max(0.5f, _bounds.extents.magnitude) / Mathf.Sin(_cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.02f;
            var rot = Quaternion.Euler(18f, _yaw, 0f);

            _cam.transform.position = look - rot * Vector3.forward * dist;
            _cam.transform.rotation = rot;
            _cam.targetTexture = _rt;

            // The lights turn with the camera, so the lighting stays fixed on screen while the
            // model spins.
            _key.transform.rotation = rot * Quaternion.Euler(25f, -40f, 0f);
            _fill.transform.rotation = rot * Quaternion.Euler(10f, 150f, 0f);

            // Ambient settings are saved here and restored in finally, along with the inactive
            // states, so the game's lighting is unchanged even if rendering throws.
            var ambient = RenderSettings.ambientLight;
            var mode = RenderSettings.ambientMode;
            _root.SetActive(true); _key.gameObject.SetActive(true); _fill.gameObject.SetActive(true);
            try
            {
                RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.42f, 0.42f, 0.46f);
                _cam.Render();
            }
            finally
            {
                RenderSettings.ambientMode = mode;
                RenderSettings.ambientLight = ambient;
                _root.SetActive(false); _key.gameObject.SetActive(false); _fill.gameObject.SetActive(false);
            }
        }
    }
}
