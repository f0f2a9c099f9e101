/*
 * Tests a microphone for the settings screen. SetMode first stops any running test, then records
 * from the chosen device into a looping one-second clip. When hearing yourself is on, the clip is
 * also played through an added AudioSource. Each frame, Update takes the peak of the newest 512
 * samples and moves a slider toward it. StopTest, which also runs on disable and destroy, ends the
 * coroutine, playback and recording.
 */
using UnityEngine;
using UnityEngine.UI;
using AlienGame.Core;

namespace AlienGame.UI
{
    /// <summary>
    /// Microphone level meter + hear-yourself loopback for the settings screen.
    /// Uses the same device as voice chat (Save.settings.voiceInputDevice).
    /// Attach to a GameObject with a Slider assigned to <see cref="meter"/>.
    /// </summary>
    public class MicTest : MonoBehaviour
    {
        public Slider meter;
        public Text status;
        private readonly float[] samples = new float[512];
        private AudioSource playback;
        private AudioClip clip;
        private string device;
        private bool hearYourself;
        private float level;

        public bool Running => clip != null;

        /// <summary>
        /// Looks for an exact name first, then a substring match either way, so "USB Mic" matches
        /// "USB Mic (2)"; null means the system default and is also returned when nothing matches.
        /// </summary>
        private static string ResolveDevice()
        {
            string want = GameManager.Instance ? GameManager.Instance.Save.settings.voiceInputDevice : "";
            if (string.IsNullOrEmpty(want)) return null; // system default
            foreach (var d in Microphone.devices) if (d == want) return d;
            foreach (var d in Microphone.devices) if (d.Contains(want) || want.Contains(d)) return d;
            return null;
        }

        /// <summary>0 = off, 1 = meter only, 2 = hear yourself.</summary>
        public void SetMode(int mode)
        {
            StopTest();
            if (mode == 0) return;
            hearYourself = mode == 2;
            if (Microphone.devices.Length == 0)
            {
                Status("No microphone found");
                return;
            }
            // macOS gates microphones behind a permission prompt
            if (Application.platform == RuntimePlatform.OSXPlayer && !Application.HasUserAuthorization(UserAuthorization.Microphone))
                Application.RequestUserAuthorization(UserAuthorization.Microphone);
            device = ResolveDevice();
            // A looping one-second clip at 44100 Hz is a 44100-sample ring buffer that the
            // microphone keeps overwriting.
            clip = Microphone.Start(device, true, 1, 44100);
            if (!clip) { Status("Could not open the microphone"); return; }
            if (hearYourself)
            {
                if (!playback) playback = gameObject.AddComponent<AudioSource>();
                playback.clip = clip;
                playback.loop = true;
                playback.spatialBlend = 0f;
                playback.volume = 1f;
                StartCoroutine(StartPlayback());
            }
            Status("Testing: " + (device ?? "system default") + (hearYourself ? "  (you should hear yourself)" : ""));
        }

        private System.Collections.IEnumerator StartPlayback()
        {
            float t = 0f;
            // Waits until the microphone has written data, or 2 unscaled seconds have passed,
            // before starting playback.
            while (Microphone.GetPosition(device) <= 0 && t < 2f) { t += Time.unscaledDeltaTime; yield return null; }
            if (clip && playback) playback.Play();
        }

        private void Status(string s)
        {
            if (status) status.text = string.IsNullOrEmpty(s) ? "Mic Level" : s;
        }

        private void Update()
        {
            if (!clip)
            {
                // With no clip, the meter falls to zero at 2 units per second.
                level = Mathf.MoveTowards(level, 0f, Time.unscaledDeltaTime * 2f);
                if (meter) meter.value = level;
                return;
            }
            // The read window ends at the write head and wraps around the ring, e.g. position 100
            // gives -412, then 43688.
            int pos = Microphone.GetPosition(device) - samples.Length;
            if (pos < 0) pos += clip.samples;
            float peak = 0f;
            if (pos >= 0 && clip.GetData(samples, pos))
                foreach (var s in samples) peak = Mathf.Max(peak, Mathf.Abs(s));
            // Boost a little so typical speech fills most of the bar
            float target = Mathf.Clamp01(Mathf.Sqrt(peak) * 1.3f);
            // Fast attack, slower release so the bar is readable
            level = target > level ? target : Mathf.MoveTowards(level, target, Time.unscaledDeltaTime * 1.5f);
            // Example: a peak of 0.25 gives a square root of 0.5, times 1.3, so a target of 0.65.
            if (meter) meter.value = level;
        }

        public void StopTest()
        {
            StopAllCoroutines();
            if (playback) playback.Stop();
            // Clearing clip makes Running false and sends Update back to the decay branch.
            if (clip) { Microphone.End(device); clip = null; }
            Status("");
        }

        private void OnDisable() => StopTest();
        private void OnDestroy() => StopTest();
    }
}
