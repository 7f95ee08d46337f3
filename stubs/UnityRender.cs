// Stand-in for UnityEngine's drawing, sound and physics (Camera, renderers, LODGroup, Material, Shader, textures,
// Sprite, AudioSource, AudioClip, colliders, Physics) and UnityEngine.Rendering. Nothing is drawn or played: the
// values set are kept, and a sound played prints "[sound] <clip name>". There is no geometry to hit.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public float fieldOfView = 60f;
        public int cullingMask = -1;
    }

    public class Renderer : Component
    {
        public bool enabled = true, forceRenderingOff;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        Material[] materials = new Material[0];

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set => materials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen;
    }

    public class LODGroup : Component
    {
        /// <summary>
        /// Does nothing in this stub, unlike Unity, where it forces the group to show the given LOD
        /// level.
        /// </summary>
        public void ForceLOD(int index) { }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader with that name, unlike Unity, which returns null when no
        /// shader of that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly System.Collections.Generic.Dictionary<string, object> values = new System.Collections.Generic.Dictionary<string, object>();
        public int renderQueue;

        /// <summary>
        /// The shader argument is dropped here, while Unity builds the material on it.
        /// </summary>
        public Material(Shader shader) { }
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public void EnableKeyword(string keyword) => values[keyword] = true;
        public void DisableKeyword(string keyword) => values[keyword] = false;
        public void SetOverrideTag(string tag, string value) => values[tag] = value;
        public void SetShaderPassEnabled(string pass, bool value) => values[pass] = value;
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture { get; } = new Texture2D(1, 1) { pixels = new[] { Color.white } };

        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void Apply() { }

        /// <summary>
        /// Coordinates outside 0..1 clamp to the edge pixels here, whereas a Unity texture samples
        /// by its wrap mode, which is Repeat by default.
        /// </summary>
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x = (int)MathF.Floor(fx), y = (int)MathF.Floor(fy);
            float tx = fx - x, ty = fy - y;
            Color P(int i, int j) => pixels[Math.Clamp(j, 0, height - 1) * width + Math.Clamp(i, 0, width - 1)];
            return (P(x, y) * (1f - tx) + P(x + 1, y) * tx) * (1f - ty) + (P(x, y + 1) * (1f - tx) + P(x + 1, y + 1) * tx) * ty;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public class AudioClip : Object
    {
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name };
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true, loop;
        public float spatialBlend, volume = 1f;
        public AudioClip clip;

        public void Play() => Console.WriteLine("[sound] " + clip?.name);
        public void Stop() { }
        public void PlayOneShot(AudioClip clip, float volumeScale) => Console.WriteLine("[sound] " + clip?.name);
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 size;
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = default;
            return false;
        }

        public static void SyncTransforms() { }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        internal static void Begin(Camera cam) => beginCameraRendering?.Invoke(default, cam);
    }
}
