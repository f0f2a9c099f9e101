using AlienGame.Core;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// A runaway mine cart on its own clock. It waits at the start of its track
    /// and beacons flash before its departure (warning). When it departs it rolls
    /// the track - the cart's own <see cref="HazardZone"/> is the danger - and is
    /// back at the start when the run ends.
    /// </summary>
    public class MineCartRun : MonoBehaviour
    {
        public Vector3 from;
        public Vector3 to;
        /// <summary>Total off+on seconds</summary>
        public float period = 7f;
        public float phase;
        public float travelSeconds = 2.4f;
        public float warnSeconds = 1.6f;
        /// <summary>The moving cart (with its HazardZone)</summary>
        [Tooltip("The moving cart (with its HazardZone)")]
        public Transform cart;
        public Renderer[] beacons;
        public Light beaconLight;

        private bool wasWarn;
        private bool wasMoving;
        private Material on;
        private Material off;

        /// <summary>
        /// The cycle: rolling for [0, travelSeconds), warning for the last warnSeconds, idle
        /// between. With the defaults it rolls 0-2.4 s, idles to 5.4 s and beacons 5.4-7 s.
        /// </summary>
        private float Clock => Mathf.Repeat(Time.timeSinceLevelLoad + phase, period);
        public bool Moving => Clock < travelSeconds;
        public bool Warning => !Moving && Clock > period - warnSeconds;

        private void Awake()
        {
            // Both materials are shared by every beacon and swapped with sharedMaterial.
            on = MaterialLibrary.Toon(new Color(1f, 0.55f, 0.1f), 0f, new Color(2.4f, 1.2f, 0.2f));
            off = MaterialLibrary.Toon(new Color(0.35f, 0.2f, 0.1f), 0f, null);
        }

        private void Update()
        {
            if (!cart) { return; }
            // Read once so moving and warning agree within the frame.
            var c = Mathf.Repeat(Time.timeSinceLevelLoad + phase, period);
            bool moving = c < travelSeconds;
            bool warning = !moving && c > period - warnSeconds;
            if (moving)
            {
                var t = c / travelSeconds;
                // t stays below 1, and the cart snaps back to from when the run ends.
                cart.position = Vector3.Lerp(from, to, t);
                cart.rotation = Quaternion.LookRotation(to - from) * Quaternion.Euler(0f, 0f, Mathf.Sin(Time.time * 30f) * 1.5f);
            }
            else { cart.position = from; }
            if (moving && !wasMoving) { AlienGame.Audio.AudioManager.PlayLocal("impact_metal_2", from, 0.6f, 40f); }
            // Blinks at 4 Hz, lit half of each blink, through both warning and run.
            bool blink = (warning || moving) && Mathf.Repeat(Time.time * 4f, 1f) < 0.5f;
            if (beacons != null)
            {
                foreach (var b in beacons) { if (b) { b.sharedMaterial = blink ? on : off; } }
            }
            if (beaconLight) { beaconLight.enabled = blink; }
            if (warning && !wasWarn) { AlienGame.Audio.AudioManager.PlayLocal("alarm_beep", from, 0.4f, 30f); }
            wasWarn = warning;
            wasMoving = moving;
        }
    }
}
