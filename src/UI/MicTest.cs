/*
 * Runs a microphone test for a Settings level bar. SetMode stops any running test and then, for a
 * nonzero mode, opens the chosen device into a looping one-second clip. Mode 2 also plays that
 * clip back through a 2D AudioSource. Update reads the newest samples behind the write position on
 * each frame and turns their peak into a smoothed meter value. StopTest, which also runs on
 * disable and destroy, ends the device and clears the clip, and Running reports whether a clip is
 * open.
 */
using UnityEngine;
using UnityEngine.UI;
using AlienGame.Core;

namespace AlienGame.UI
{
    /// <summary>
    /// Drives a Settings mic level bar. 'Meter only', or 'Test (hear yourself)' which plays the mic
    /// back through the speakers so you can see AND hear what other players hear.
    /// </summary>
    public class MicTest : MonoBehaviour
    {
        public Slider meter;
        public Text  status;

        AudioSource  playback;
        AudioClip    clip;
        string       device;
        bool         hearYourself;
        float        level;
        /// <summary>
        /// Window of the newest mic samples that Update scans for a peak on each frame.
        /// </summary>
        readonly float[] samples = new float[512];

        public bool Running => clip != null;

        /// <summary>
        /// Returns null to mean the OS default device, either when nothing is saved or when no
        /// device matches.
        /// </summary>
        static string ResolveDevice()
        {
            string want = GameManager.Instance ? GameManager.Instance.Save.settings.voiceInputDevice : "";
            if (string.IsNullOrEmpty(want)) return null;                  // system default: the OS picks
            foreach (var d in Microphone.devices) if (d == want) return d;
            // Fallback when names differ slightly: a saved "USB Mic" matches a device "USB Mic
            // (2)", and the reverse also matches.
            foreach (var d in Microphone.devices) if (d.Contains(want) || want.Contains(d)) return d;
            return null;
        }

        /// <summary>
        /// Mode 0 only stops the test, mode 2 meters and plays back, and any other nonzero value
        /// meters only.
        /// </summary>
        public void SetMode(int mode)
        {
            StopTest();
            if (mode == 0) return;
            hearYourself = mode == 2;

            if (Microphone.devices.Length == 0) { Status("No microphone found"); return; }
            if (Application.platform == RuntimePlatform.OSXPlayer
                && !Application.HasUserAuthorization(UserAuthorization.Microphone))
                Application.RequestUserAuthorization(UserAuthorization.Microphone);

            device = ResolveDevice();
            // One-second looping buffer at 44100 Hz, so clip.samples is 44100 and the write
            // position wraps inside it.
            clip = Microphone.Start(device, loop: true, 1, 44100);
            if (!clip) { Status("Could not open the microphone"); return; }

            if (hearYourself)
            {
                if (!playback) playback = gameObject.AddComponent<AudioSource>();
                playback.clip = clip;
                playback.loop = true;
                playback.spatialBlend = 0f;         // 2D: same volume wherever you are
                playback.volume = 1f;
                StartCoroutine(StartPlayback());
            }
            Status("Testing: " + (device ?? "system default") + (hearYourself ? "  (you should hear yourself)" : ""));
        }

        /// <summary>
        /// Waits up to two seconds of unscaled time, so it still counts down while Time.timeScale
        /// is 0.
        /// </summary>
        System.Collections.IEnumerator StartPlayback()
        {
            float t = 0f;                    // wait for the device to actually start writing
            while (Microphone.GetPosition(device) <= 0 && t < 2f) { t += Time.unscaledDeltaTime; yield return null; }
            // Checks again because StopTest may have cleared the clip during the wait.
            if (clip && playback) playback.Play();
        }

        void Status(string s) { if (status) status.text = string.IsNullOrEmpty(s) ? "Mic Level" : s; }

        void Update()
        {
            if (!clip)
            {
                // With no clip open, the bar falls to zero at 2 units per second instead of
                // snapping.
                level = Mathf.MoveTowards(level, 0f, Time.unscaledDeltaTime * 2f);
                if (meter) meter.value = level;
                return;
            }
            int pos = Microphone.GetPosition(device) - samples.Length;
            // Wraps into the circular clip: a write position of 100 gives 100 - 512 = -412, then
            // 43688.
            if (pos < 0) pos += clip.samples;
            float peak = 0f;
            if (pos >= 0 && clip.GetData(samples, pos))
                foreach (float s in samples) peak = Mathf.Max(peak, Mathf.Abs(s));

            // A square root lifts quiet input: a peak of 0.25 gives 0.5 × 1.3 = 0.65, and a peak
            // of 0.64 or more clamps to 1.
            float target = Mathf.Clamp01(Mathf.Sqrt(peak) * 1.3f);    // boosted so everyday speech reads
            // Rises straight to a louder target but falls at 1.5 per second, so peaks stay
            // readable.
            level = target > level ? target : Mathf.MoveTowards(level, target, Time.unscaledDeltaTime * 1.5f);
            if (meter) meter.value = level;
        }

        public void StopTest()
        {
            StopAllCoroutines();
            if (playback) playback.Stop();
            // Only ends the device while a clip is open, so repeated calls are harmless.
            if (clip) { Microphone.End(device); clip = null; }
            Status("");
        }

        void OnDisable() { StopTest(); }
        void OnDestroy() { StopTest(); }
    }
}
