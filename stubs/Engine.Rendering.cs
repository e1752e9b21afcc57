// Stand-in for the Unity engine's cameras and rendering (UnityEngine, UnityEngine.Rendering). Nothing
// is drawn: a command buffer keeps, as lines, what it would have the GPU do.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        public float depth;
        public float fieldOfView = 60f;
        public float aspect = 16f / 9f;
        /// <summary>
        /// Here pixelHeight is a settable field fixed at 1080, and aspect is a fixed 16:9. In
        /// Unity, aspect follows the screen or target texture unless it is set, and pixelHeight is
        /// read-only and follows them.
        /// </summary>
        public int pixelHeight = 1080;
        public RenderTexture targetTexture;
        public DepthTextureMode depthTextureMode;

        readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new Dictionary<CameraEvent, List<CommandBuffer>>();

        List<CommandBuffer> At(CameraEvent evt) =>
            buffers.TryGetValue(evt, out var list) ? list : buffers[evt] = new List<CommandBuffer>();

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => At(evt).Add(buffer);
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => At(evt).Remove(buffer);
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => At(evt).ToArray();
    }

    [System.Flags]
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, DefaultHDR }

    public sealed class RenderTexture : Object
    {
    }

    public static class SystemInfo
    {
        // As on Linux, where the engine draws through OpenGL Core, whose depth is not reversed.
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.OpenGLCore;
        public static bool usesReversedZBuffer => graphicsDeviceType != GraphicsDeviceType.OpenGLCore;
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

        internal Shader(string name) { this.name = name; }

        /// <summary>
        /// This is always true here. In Unity the answer depends on whether the graphics device can
        /// run the shader.
        /// </summary>
        public bool isSupported => true;

        /// <summary>The same id for the same name.</summary>
        public static int PropertyToID(string name) =>
            ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;

        internal static string NameOf(int id) => ids.FirstOrDefault(p => p.Value == id).Key ?? id.ToString();
    }

    public sealed class Material : Object
    {
        readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>();

        public Shader shader { get; }

        public Material(Shader shader) { this.shader = shader; }

        public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;
        public Vector4 GetVector(int nameID) => vectors.TryGetValue(nameID, out var v) ? v : Vector4.zero;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices;
        public int[] triangles;
        public Bounds bounds;
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { BeforeForwardOpaque, AfterForwardOpaque, BeforeForwardAlpha, AfterForwardAlpha, AfterEverything }

    public enum BuiltinRenderTextureType { CurrentActive, CameraTarget }

    public enum GraphicsDeviceType { Direct3D11, OpenGLCore, Metal, Vulkan }

    public struct RenderTargetIdentifier
    {
        readonly string target;

        RenderTargetIdentifier(string target) { this.target = target; }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type.ToString());
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(Shader.NameOf(nameID));

        public override string ToString() => target;
    }

    public sealed class CommandBuffer
    {
        /// <summary>host: what the buffer would have the GPU do, a line a command.</summary>
        public readonly List<string> Commands = new List<string>();

        public string name { get; set; }

        public void Clear() => Commands.Clear();

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) =>
            Commands.Add("GetTemporaryRT " + Shader.NameOf(nameID) + " " + width + "x" + height + " " + filter + " " + format);

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => Commands.Add("Blit " + source + " to " + dest);

        public void SetRenderTarget(RenderTargetIdentifier rt) => Commands.Add("SetRenderTarget " + rt);

        /// <summary>
        /// Only the mesh's and material's names are recorded. The matrix, submesh index and pass
        /// are ignored, so nothing here shows where or how the mesh would be drawn.
        /// </summary>
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) =>
            Commands.Add("DrawMesh " + mesh.name + " through " + material.name);

        public void ReleaseTemporaryRT(int nameID) => Commands.Add("ReleaseTemporaryRT " + Shader.NameOf(nameID));

        public void Release() => Commands.Clear();
    }
}
