// Stand-in for Unity's ProfilerRecorder (Unity.Profiling): only the members the game calls; records nothing.
using System;

namespace Unity.Profiling
{
    public enum ProfilerRecorderOptions { None = 0, Default = 24 }

    public readonly struct ProfilerCategory
    {
        readonly string name;

        ProfilerCategory(string name) { this.name = name; }

        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");

        public override string ToString() { return name; }
    }

    /// <summary>A counter recorder: valid, always reads 0.</summary>
    public struct ProfilerRecorder : IDisposable
    {
        bool started;

        public bool Valid => started;
        /// <summary>
        /// This is always 0 in this stub, whereas Unity gives the counter's last sampled value.
        /// </summary>
        public long LastValue => 0;

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1,
            ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            return new ProfilerRecorder { started = true };
        }

        public void Dispose() { started = false; }
    }
}
