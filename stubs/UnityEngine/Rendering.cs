// Stand-in for Unity: rendering is not rebuilt. Meshes carry bounds and sub-mesh counts, renderers,
// materials, cameras and lights keep what is set on them, and Camera.Render draws nothing.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum AmbientMode { Skybox, Trilight, Flat }
}

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Bounds bounds;
        public int subMeshCount = 1;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public class MeshRenderer : Renderer { }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            // Any name gives a shader here, made on first use and reused after, unlike Unity,
            // whose Shader.Find returns null for a shader it cannot find.
            if (!Known.TryGetValue(name, out Shader s)) Known[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader;
        public Color color = Color.white;
        public Texture mainTexture;
        public Vector2 mainTextureScale = new Vector2(1f, 1f);
        public Vector2 mainTextureOffset;
        public int renderQueue = 2000;
        /// <summary>
        /// The answer here depends only on the name and ignores the shader, unlike Unity, which
        /// checks the properties the material's shader declares.
        /// </summary>
        public bool HasProperty(string property) => property == "_MainTex" || property == "_Color";
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4);
    }

    public enum RenderTextureFormat { ARGB32 }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }
        public int antiAliasing = 1;
        public bool Create() => true;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect };
    }

    public enum CameraClearFlags { Skybox, SolidColor }
    public enum RenderingPath { Forward }
    public enum LightType { Directional }
    public enum LightShadows { None }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public int cullingMask = -1;
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public RenderingPath renderingPath;
        public bool allowHDR, allowMSAA;
        public RenderTexture targetTexture;
        public void Render() { }
    }

    public class Light : Behaviour
    {
        public LightType type;
        public float intensity = 1f;
        public Color color = Color.white;
        public LightShadows shadows;
        public int cullingMask = -1;
    }

    public static class RenderSettings
    {
        public static Color ambientLight;
        public static Rendering.AmbientMode ambientMode;
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        public LOD[] lods = new LOD[0];
        public LOD[] GetLODs() => lods;
    }
}
