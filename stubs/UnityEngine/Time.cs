// Stand-in for the Unity engine: frame time. Only EngineLoop.Step moves it, so tests control it exactly.
namespace UnityEngine
{
    /// <summary>
    /// Game time in seconds. There is no time scale: scaled and unscaled time are the same.
    /// realtimeSinceStartup is the sum of the frame times too (EngineLoop.Run feeds real frame
    /// times, so it follows the clock there; stepped tests move it with each Step).
    /// </summary>
    public static class Time
    {
        private static double clock;
        private static double realClock;

        public static float time => (float)clock;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)clock;
        public static float unscaledDeltaTime => deltaTime;
        public static float realtimeSinceStartup => (float)realClock;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            deltaTime = dt;
            clock += dt;
            realClock += dt;
        }

        internal static void Reset()
        {
            clock = 0;
            realClock = 0;
            deltaTime = 0f;
            frameCount = 0;
        }
    }
}
