// Stand-in for Unity's Time: only the members the game calls.
namespace UnityEngine
{
    /// <summary>Frame time: every frame lasts 1/60 s of real time, scaled by timeScale for game time.</summary>
    public static class Time
    {
        internal const double FrameSeconds = 1.0 / 60.0;
        static double now, unscaledNow, levelLoad;
        static float delta;

        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = (float)FrameSeconds;
        public static int captureFramerate { get; set; }
        public static int frameCount { get; private set; }
        public static float deltaTime => delta;
        public static float unscaledDeltaTime => frameCount == 0 ? 0f : (float)FrameSeconds;
        public static float time => (float)now;
        public static double timeAsDouble => now;
        public static float unscaledTime => (float)unscaledNow;
        public static double unscaledTimeAsDouble => unscaledNow;
        public static float realtimeSinceStartup => (float)unscaledNow;
        public static double realtimeSinceStartupAsDouble => unscaledNow;
        public static float timeSinceLevelLoad => (float)(now - levelLoad);

        /// <summary>
        /// Each frame advances exactly 1/60 s here, so realtimeSinceStartup and unscaledTime move
        /// only once per frame, unlike Unity, which reads a real clock.
        /// </summary>
        internal static void BeginFrame()
        {
            frameCount++;
            delta = (float)(FrameSeconds * timeScale);
            now += delta;
            unscaledNow += FrameSeconds;
        }

        internal static void LevelLoaded() => levelLoad = now;

        internal static void ResetAll()
        {
            now = unscaledNow = levelLoad = 0;
            delta = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = (float)FrameSeconds;
            captureFramerate = 0;
        }
    }
}
