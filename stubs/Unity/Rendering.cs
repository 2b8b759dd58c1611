// Stand-in for UnityEngine (rendering, audio, canvas) and HDRP's volume components: renderers whose bounds are the
// world box of their local bounds (or the bounds set on them), LineRenderer, Material, Shader, Camera, Light,
// ReflectionProbe, QualitySettings (the defaults of a new project), CanvasGroup, AudioSource, and
// UnityEngine.Rendering.HighDefinition.MotionBlur with VolumeComponent's public field `active`. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Keeps only in-memory values for these types, so no call draws, plays sound or touches a GPU.
    /// </summary>
    public class Renderer : Component
    {
        private Bounds? _worldBounds;
        public bool enabled { get; set; } = true;
        public Bounds localBounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);

        public Bounds bounds
        {
            get => _worldBounds ?? Collider.WorldBox(transform, localBounds.center, localBounds.size);
            set => _worldBounds = value;
        }

        public Material material { get; set; }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[2];

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, _positions, Math.Min(positions.Length, _positions.Length));
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            // Any name gives a shader, created and cached on the first request, whereas Unity
            // returns null for a shader it cannot find.
            if (!Loaded.TryGetValue(name, out var shader) || shader == null)
                Loaded[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader?.name ?? string.Empty;
        }

        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Camera : Behaviour
    {

        // The first enabled camera tagged MainCamera, else the first enabled camera.
        public static Camera main
        {
            get
            {
                var cameras = Object.Live.OfType<Camera>().Where(camera => camera.isActiveAndEnabled).ToList();
                // Unity returns null when no enabled camera is tagged MainCamera, but this stub
                // then falls back to the first enabled camera with any tag.
                return cameras.FirstOrDefault(camera => camera.CompareTag("MainCamera")) ?? cameras.FirstOrDefault();
            }
        }
    }

    public class Light : Behaviour
    {
    }

    public class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
        public int importance { get; set; } = 1;
    }

    public enum AnisotropicFiltering
    {
        Disable,
        Enable,
        ForceEnable
    }

    public static class QualitySettings
    {
        public static int globalTextureMipmapLimit { get; set; }
        public static bool streamingMipmapsActive { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }
}

namespace UnityEngine.Rendering
{
    public enum ReflectionProbeMode
    {
        Baked,
        Realtime,
        Custom
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public sealed class MotionBlur : VolumeComponent
    {
    }
}
