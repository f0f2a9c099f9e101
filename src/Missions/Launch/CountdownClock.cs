using UnityEngine;
using AlienGame.Net;

namespace AlienGame.Missions.Launch
{
    /// <summary>The launch clock: counts down from a number everyone has known for decades, until the hypnosis task
    /// is done - then it shows the alien time, plus a screen on the gantry switches over as well.</summary>
    public class CountdownClock : MonoBehaviour
    {
        public float startSeconds = 581 * 60f; // 9:41:00 - nobody will believe this is alien time
        public string alienText = "T- 04:20 ALIEN TIME";
        public Minigames.MinigameStation station;
        public TextMesh[] displays;
        public Renderer[] screens;
        public Texture2D alienScreen;
        private bool swapped;
        private float beepAt;

        private void Update()
        {
            string txt;
            if (station && station.IsSolved)
            {
                // the clock has gone to Alien Time: it blinks
                if (Mathf.Repeat(Time.time, 1f) < 0.7f) txt = alienText; else txt = "";
                if (!swapped)
                {
                    swapped = true;
                    // Happens once. Each screen gets its own material copy so the shared asset is
                    // left untouched. Both the URP _BaseMap and mainTexture are set.
                    if (screens != null && alienScreen)
                        foreach (var s in screens) if (s)
                        {
                            var m = new Material(s.sharedMaterial);
                            m.SetTexture("_BaseMap", alienScreen); m.mainTexture = alienScreen;
                            s.sharedMaterial = m;
                        }
                }
                // a quiet machine tick every second
                if (Time.time > beepAt && displays != null && displays.Length > 0 && displays[0])
                {
                    beepAt = Time.time + 1f;
                    LaunchSynth.PlayAt(LaunchSynth.Beep(), displays[0].transform.position, 0.25f, 25f);
                }
            }
            else
            {
                // Counts from level load and is clamped at zero, so it holds at 00:00:00. For
                // example, 3725 s left shows T- 01:02:05.
                float left = Mathf.Max(0, startSeconds - Time.timeSinceLevelLoad);
                int hh = (int)(left / 3600), mm = (int)(left / 60) % 60, ss = (int)left % 60;
                txt = $"T- {hh:00}:{mm:00}:{ss:00}";
            }
            // Writes only when the text changed, to avoid setting it again every frame.
            if (displays != null) foreach (var t in displays) if (t && t.text != txt) t.text = txt;
        }
    }
}
