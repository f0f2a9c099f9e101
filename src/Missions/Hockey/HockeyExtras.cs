/*
 * Two arena props poll mission state every frame and only change their own visuals and sound.
 * JumbotronDisplay spins and picks its image from two facts: whether the hack station is solved
 * and whether the face objective is completed. OrganAnthem waits until its task or objective is
 * done, then starts a looping anthem once and pulses its lights in a steady beat.
 */
using UnityEngine;
using AlienGame.Audio;
using AlienGame.Minigames;
using AlienGame.Net;

namespace AlienGame.Missions.Hockey
{
    /// <summary>Big jumbotron: shows the home image, flips to the alien once the hack is solved, and alternates with the face once that objective is done.</summary>
    public class JumbotronDisplay : MonoBehaviour
    {
        public Renderer[] screens;
        public Texture homeTexture;
        public Texture alienTexture;
        public Texture faceTexture;
        public MinigameStation hack;
        public Objective faceObjective;
        public float spin = 4.0f;
        private Material mat;
        private Texture current;
        private bool announced;

        private void Start()
        {
            if (screens == null || screens.Length == 0) return;
            // All screens share one copy of the first screen's material, so a single Show call
            // updates every screen and leaves the asset's material unchanged.
            mat = new Material(screens[0].sharedMaterial);
            foreach (var r in screens) if (r) r.sharedMaterial = mat;
            Show(homeTexture);
        }

        private void Show(Texture t)
        {
            // Comparing with current skips the texture writes on frames where the image is
            // unchanged. The null check on mat also makes Show do nothing when Start found no
            // screens.
            if (!mat || !t || current == t) return;
            current = t;
            mat.SetTexture("_BaseMap", t);
            mat.mainTexture = t;
        }

        private void Update()
        {
            transform.Rotate(0f, spin * Time.deltaTime, 0f, Space.World);
            bool broke = hack && hack.IsSolved, faced = faceObjective && faceObjective.Completed;
            // announced makes the power-on sound play only once on each machine, the first time
            // that machine sees the hack solved.
            if (broke && !announced) { announced = true; AudioManager.PlayLocal("power_on", transform.position, 1.0f, 90f); }
            // Mathf.Repeat cycles Time.time over 0 to 8, so each image holds for 4 seconds. For
            // example, at Time.time 13 the value is 5, so the face shows.
            if (broke && faced) Show(Mathf.Repeat(Time.time, 8f) < 4f ? alienTexture : faceTexture);
            else if (broke) Show(alienTexture);
            else if (faced) Show(Mathf.Repeat(Time.time, 8f) < 4f ? homeTexture : faceTexture);
            else Show(homeTexture);
        }
    }

    /// <summary>Once the task or the objective is done, the organ anthem plays and every linked light pulses in time.</summary>
    public class OrganAnthem : MonoBehaviour
    {
        public HypnoTask task;
        public Objective objective;
        public Light[] pulseLights;
        public float volume = 0.75f;
        private bool playing;
        private float[] baseIntensity;
        private AudioSource src;

        private void Start()
        {
            // With no lights assigned, an empty array lets the loops below run zero times.
            if (pulseLights == null) pulseLights = new Light[0];
            baseIntensity = new float[pulseLights.Length];
            // Starting intensities are captured once, so each pulse scales from the original value
            // rather than building on the last pulse.
            for (int i = 0; i < pulseLights.Length; i++) if (pulseLights[i]) baseIntensity[i] = pulseLights[i].intensity;
        }

        private void Update()
        {
            if (!playing && ((task && task.IsDone) || (objective && objective.Completed)))
            {
                // playing is set before the sound starts, so the anthem begins only once. Only the
                // server sends the toast, so players see it once.
                playing = true;
                src = HockeySynth.PlayAt(HockeySynth.Anthem(), transform.position + Vector3.up * 2f, volume, 120f, true, transform);
                src.spatialBlend = 0.6f;
                if (Net.Net.IsServer) Toasts.All("The organ plays the ALIEN ANTHEM! The whole arena is humming along...");
            }
            if (!playing) return;
            // pulse: a quick flash every 0.48 s
            float phase = Mathf.Abs(Mathf.Sin(Time.time * Mathf.PI / 0.48f));
            // Raising the sine to the fourth power turns it into short spikes. At a peak, pulse is
            // 1 and a light reaches 2.5 times its base intensity.
            float pulse = Mathf.Pow(phase, 4f);
            for (int i = 0; i < pulseLights.Length; i++)
                if (pulseLights[i]) pulseLights[i].intensity = baseIntensity[i] * (1f + pulse * 1.5f);
        }
    }
}
