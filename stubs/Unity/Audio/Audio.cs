// Stand-in for Unity's audio (AudioSource, AudioClip, AudioListener, AudioSettings, Microphone): only the members the game calls; nothing is heard.
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    /// <summary>A sound: its samples, interleaved by channel.</summary>
    public class AudioClip : Object
    {
        float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            channels = Mathf.Max(1, channels);
            lengthSamples = Mathf.Max(0, lengthSamples);
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels]
            };
        }

        /// <summary>Writes samples from the frame offsetSamples on.</summary>
        public bool SetData(float[] values, int offsetSamples)
        {
            if (values == null) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < values.Length && start + i < data.Length; i++) data[start + i] = values[i];
            return true;
        }

        /// <summary>Reads samples from the frame offsetSamples on, wrapping round the clip's end.</summary>
        public bool GetData(float[] values, int offsetSamples)
        {
            if (values == null || data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < values.Length; i++) values[i] = data[(((start + i) % data.Length) + data.Length) % data.Length];
            return true;
        }
    }

    /// <summary>Where sound is heard: the global pause and volume.</summary>
    public class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }

    public static class AudioSettings
    {
        /// <summary>The audio clock in seconds, running with unscaled time.</summary>
        public static double dspTime => Time.unscaledTimeAsDouble;
    }

    /// <summary>A sound source: holds its settings; while playing, its time runs with unscaled time until its clip ends.</summary>
    public class AudioSource : Behaviour
    {
        double startAt = -1;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public float spatialBlend { get; set; }
        public float maxDistance { get; set; } = 500f;
        public float minDistance { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying { get; private set; }
        public float time { get; set; }

        public void Play() { startAt = -1; time = 0f; isPlaying = clip; }

        public void PlayDelayed(float delay) { PlayScheduled(AudioSettings.dspTime + delay); }

        public void PlayScheduled(double time)
        {
            isPlaying = false;
            this.time = 0f;
            startAt = clip ? time : -1;
        }

        public void Stop() { isPlaying = false; startAt = -1; time = 0f; }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }

        protected internal override void EngineUpdate()
        {
            if (startAt >= 0 && AudioSettings.dspTime >= startAt) { startAt = -1; isPlaying = clip; }
            if (!isPlaying || (AudioListener.pause && !ignoreListenerPause)) return;
            if (!clip) { Stop(); return; }
            time += Time.unscaledDeltaTime * Mathf.Abs(pitch);
            if (time < clip.length) return;
            if (loop && clip.length > 0f) time %= clip.length;
            else Stop();
        }
    }

    /// <summary>Recording devices: there are none.</summary>
    public static class Microphone
    {
        public static string[] devices => new string[0];

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency) { return null; }

        public static int GetPosition(string deviceName) { return 0; }

        public static void End(string deviceName) { }
    }
}
