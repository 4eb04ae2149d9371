// Stand-in for Unity's cameras, lights and render pipeline (UnityEngine.Rendering and the Universal
// Render Pipeline's asset, renderer data and renderer features). Nothing is drawn: a camera keeps its
// settings and Render() is an empty call, lights keep theirs, and the pipeline asset is whatever the
// host assigns to GraphicsSettings.currentRenderPipeline.
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
    public enum LightShadows { None, Hard, Soft }

    public sealed class Camera : Behaviour
    {
        /// <summary>The enabled camera on an active object tagged MainCamera, else the first enabled one; null when there is none.</summary>
        public static Camera main
        {
            get
            {
                Camera[] all = Find<Camera>(false).Where(c => c.enabled).ToArray();
                return all.FirstOrDefault(c => c.gameObject.tag == "MainCamera") ?? all.FirstOrDefault();
            }
        }

        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool useOcclusionCulling { get; set; } = true;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }

        /// <summary>Renders the camera's view by hand; the stand-in draws nothing.</summary>
        public void Render() { }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>The render pipeline in use; null for the built-in renderer. The host sets it.</summary>
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public Il2CppReferenceArray<ScriptableRendererData> m_RendererDataList = new Il2CppReferenceArray<ScriptableRendererData>(0);
    }

    public class ScriptableRendererData : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<ScriptableRendererFeature> rendererFeatures { get; set; } = new Il2CppSystem.Collections.Generic.List<ScriptableRendererFeature>();
    }

    public class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
    }
}
