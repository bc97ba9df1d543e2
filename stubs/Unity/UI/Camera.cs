// A stand-in for the Unity engine: what a camera rendering into a texture is given (the panel's
// style thumbnail). Stored; nothing is rendered.
namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public partial class Camera
    {
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
    }
}
