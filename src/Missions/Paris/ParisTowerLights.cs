/*
 * Animates a grid of bulb renderers and a rotating beacon. Before the linked station is solved,
 * the bulbs mostly show gold with periodic sparkle windows. Once it is solved, the beacon is
 * recoloured green a single time. From then on, each bulb is chosen from its grid cell: dimmed
 * until a top-down wave reaches its row, then green for cells in the game's design and gold
 * otherwise.
 */
using System;
using AlienGame.Minigames;
using UnityEngine;
using AlienGame.Audio;
using AlienGame.Net;

namespace AlienGame.Missions.Paris
{
    /// <summary>Paris: the tower's light curtain — a grid of small bulbs with a periodic sparkle show,
    /// until the light show minigame (<see cref="ParisLightShowGame"/>) is solved: the bulbs then flash
    /// a green ALIEN FACE over Paris and the rotating beacon turns green.</summary>
    public class ParisTowerLights : MonoBehaviour
    {
        public MinigameStation station;
        public Renderer[] bulbs;
        [Tooltip("Puzzle cell (x, y) of each bulb")]
        public Vector2Int[] cells;
        public Material goldMat, goldDimMat, sparkleMat, greenMat, greenBrightMat;
        public Transform beacon;
        public float beaconSpeed = 40f;
        public Light[] beaconLights;
        public Renderer beaconLens;
        public Material beaconWhite, beaconGreen;
        public Renderer[] beaconShafts;
        public Material shaftGreen;

        /// <summary>
        /// The fixed seed makes the sparkle pattern repeat the same way each time this component is
        /// created.
        /// </summary>
        private readonly System.Random rng = new System.Random(10);
        private bool hacked;
        private float hackedAt, nextSparkle, sparkleUntil, sparkleTick;

        private void Start()
        {
            // The first sparkle window opens 4 seconds after start.
            nextSparkle = Time.time + 4f;
            foreach (var r in bulbs) if (r) r.sharedMaterial = goldMat;
        }

        private void Update()
        {
            if (beacon) beacon.Rotate(0f, beaconSpeed * Time.deltaTime, 0f);
            // This branch runs once, on the first frame the station reports solved.
            if (!hacked && station && station.IsSolved)
            {
                hacked = true; hackedAt = Time.time;
                foreach (var l in beaconLights) if (l) l.color = new Color(0.35f, 1f, 0.4f);
                if (beaconLens && beaconGreen) beaconLens.sharedMaterial = beaconGreen;
                if (beaconShafts != null && shaftGreen)
                    foreach (var s in beaconShafts) if (s) s.sharedMaterial = shaftGreen;
                AudioManager.PlayLocal("power_on", transform.position + Vector3.up * 30f, 1f, 200f);
                // Only the server sends the toast, while the visual and sound changes happen on
                // every peer.
                if (Net.Net.IsServer)
                    Toasts.All("The Eiffel Tower is flashing an ALIEN FACE over Paris!");
            }
            if (!hacked) { Sparkle(); return; }
            float t = Time.time - hackedAt;
            // blink the alien face: bright for 0.6s of every 1.2s, always bright for the first 3s
            bool face = Mathf.Repeat(Time.time, 1.2f) < 0.6f;
            for (int i = 0; i < bulbs.Length; i++)
            {
                var r = bulbs[i]; if (!r) continue;
                var cg = cells[i];
                // For example, row 7 switches at once and row 0 waits 1.75 seconds.
                float delay = (7 - cg.y) * 0.25f; // the flash starts at the top and washes down
                Material m;
                if (t < delay) m = goldDimMat;
                else if (ParisLightShowGame.DesignGreen(cg.x, cg.y)) m = (face || t < 3f) ? greenBrightMat : greenMat;
                else m = goldMat;
                // The material is assigned only when it differs, which avoids a renderer write per
                // bulb every frame.
                if (r.sharedMaterial != m) r.sharedMaterial = m;
            }
        }

        private void Sparkle()
        {
            if (Time.time >= nextSparkle)
            {
                // Every 20 seconds a 5-second sparkle window opens.
                sparkleUntil = Time.time + 5f;
                nextSparkle = Time.time + 20f;
            }
            bool sparkling = Time.time < sparkleUntil;
            if (sparkling)
            {
                // Inside a window, bulbs are re-rolled only every 0.09 seconds, so the pattern
                // holds between ticks instead of flickering each frame.
                if (Time.time < sparkleTick) return;
                sparkleTick = Time.time + 0.09f;
            }
            for (int i = 0; i < bulbs.Length; i++)
            {
                var r = bulbs[i]; if (!r) continue;
                // During a window each bulb has a 35% chance of sparkling per tick. Outside it,
                // all bulbs return to gold.
                Material m = sparkling && rng.NextDouble() < 0.35 ? sparkleMat : goldMat;
                if (r.sharedMaterial != m) r.sharedMaterial = m;
            }
        }
    }
}
