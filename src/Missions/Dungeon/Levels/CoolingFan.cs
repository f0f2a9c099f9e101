/*
 * A timed fan that runs on ForgeClock's repeating cycle of idle, warn and blow steps. During the
 * warn step it spins up its rotor, blinks its lamp and plays one sound. While it blows it drives
 * the lane floor's Conveyor speed to push players, and it shows HUD warnings to the local player
 * while they stand in the lane.
 */
using AlienGame.Core;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>Timed industrial fan: spin-up warning, then enough wind to lean into while sprinting.</summary>
    public class CoolingFan : MonoBehaviour
    {
        public Transform rotor;
        public float windSpeed = 4.6f;
        public float period = 9f, warn = 1.6f, blow = 3.6f;
        [Tooltip("The lane floor (its forward = downwind)")]
        public Conveyor laneFloor;
        public float phase;
        public Renderer lamp;
        [Tooltip("Wind streaks shown while it blows")]
        public GameObject gust;
        float spin;
        bool warned;
        Material on, off;

        void Awake()
        {
            on = MaterialLibrary.Toon(new Color(0.4f, 0.9f, 1f), 0f, new Color(0.8f, 2f, 2.4f));
            off = MaterialLibrary.Toon(new Color(0.12f, 0.2f, 0.25f), 0f, new Color(0.02f, 0.05f, 0.06f));
            if (laneFloor) laneFloor.speed = 0f; // the fan drives the wind - the floor itself is still
        }

        public bool Blowing => ForgeClock.At(period, warn, blow, phase, out _) == ForgeClock.Step.On;

        void Update()
        {
            var step = ForgeClock.At(period, warn, blow, phase, out var frac);
            bool blowing = step == ForgeClock.Step.On;
            // Target rotor speed in degrees per second: 900 while blowing, rising from 60 to 700
            // across the warn step, and 40 otherwise.
            float target = blowing ? 900f : step == ForgeClock.Step.Warn ? Mathf.Lerp(60f, 700f, frac) : 40f;
            spin = Mathf.MoveTowards(spin, target, Time.deltaTime * (blowing ? 1200f : 500f));
            if (rotor) rotor.Rotate(0, 0, spin * Time.deltaTime, Space.Self);
            // The lamp blinks at 5 Hz during the warn step, lit for the first half of each 0.2 s.
            if (lamp) lamp.sharedMaterial = blowing || (step == ForgeClock.Step.Warn && Mathf.Repeat(Time.time * 5f, 1f) < 0.5f) ? on : off;
            if (gust && gust.activeSelf != blowing) gust.SetActive(blowing);
            // The push ramps up: it reaches full windSpeed once frac passes 1/6, so frac 0.1 gives
            // 0.6 × windSpeed.
            if (laneFloor) laneFloor.speed = blowing ? windSpeed * Mathf.Clamp01(frac * 6f) : 0f;
            // The warned latch lets the sound play once per warn step, and the next line resets it
            // for the next cycle.
            if (step == ForgeClock.Step.Warn && !warned) { warned = true; AlienGame.Audio.AudioManager.PlayLocal("power_on", transform.position, 0.6f, 35f); }
            if (step != ForgeClock.Step.Warn) warned = false;
            // warn the local player while they stand in the lane
            if (blowing && laneFloor && ForgeClock.LocalPlayerAlive(out var me))
            {
                var c = laneFloor.GetComponent<Collider>();
                // Replaces the player's height with the bounds' centre height, so only the
                // horizontal position is tested.
                if (c && c.bounds.Contains(new Vector3(me.transform.position.x, c.bounds.center.y, me.transform.position.z)))
                    AlienGame.Missions.Planets.HealthHUD.Warn("GALE! Lean into it (sprint)!");
            }
        }
    }
}
