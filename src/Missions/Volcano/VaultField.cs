/*
 * Watches a minigame station and flickers the field light while it is unsolved. On the first frame
 * the station reads solved, the field latches down: it disables the blocker and the zap hazard's
 * component and colliders, hides the visuals and light, emits shatter particles and plays the
 * chord.
 */
using AlienGame.Minigames;
using AlienGame.Missions.Planets;
using UnityEngine;

namespace AlienGame.Missions.Volcano
{
    // Force field across the vault: it flickers until the resonator
    // minigame is solved, then shuts off its blocker, zap hazard and visuals.
    public class VaultField : MonoBehaviour
    {
        public MinigameStation resonator;
        public Collider blocker;
        public HazardZone zap;
        public GameObject[] fieldVisuals;
        public Light fieldLight;
        public ParticleSystem shatter;
        float baseIntensity = 3f;
        bool down;

        void Start()
        {
            if (fieldLight) baseIntensity = fieldLight.intensity;
        }

        void Update()
        {
            // Once down, Update does nothing, so the shutdown and chord happen only once.
            if (down) return;
            if (fieldLight)
                fieldLight.intensity = baseIntensity * (0.8f + 0.3f * Mathf.Sin(Time.time * 6f)
                    + 0.1f * Mathf.PerlinNoise(Time.time * 15f, 0));
            if (!resonator || !resonator.IsSolved) return;
            down = true;
            if (blocker) blocker.enabled = false;
            if (zap)
            {
                zap.enabled = false;
                foreach (var c in zap.GetComponentsInChildren<Collider>()) c.enabled = false;
            }
            if (fieldVisuals != null)
                foreach (var v in fieldVisuals) if (v) v.SetActive(false);
            if (fieldLight) fieldLight.enabled = false;
            if (shatter) shatter.Emit(80);
            VolcanoSynth.PlayAt(VolcanoSynth.Chord(), transform.position + Vector3.up * 1.5f, 0.9f, 35f);
        }
    }
}
