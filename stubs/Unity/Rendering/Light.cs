// Stand-in for Unity's Light: only the members the game calls.
namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }

    public struct LightBakingOutput
    {
        public LightmapBakeType lightmapBakeType;
    }

    /// <summary>A light: holds its settings.</summary>
    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; }
        public LightBakingOutput bakingOutput { get; set; } = new LightBakingOutput { lightmapBakeType = LightmapBakeType.Realtime };
    }
}
