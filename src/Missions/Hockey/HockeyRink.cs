/*
 * Drives three arena effects by polling other components every frame. JerseySwapObjective watches
 * each jersey Collectible by index and reveals the alien jersey at the same index on every peer,
 * while only the server toasts and completes. JumbotronDisplay copies the first screen's material
 * once, shares it across all screens, and picks a texture from the hack station's solved state and
 * the face objective. OrganAnthem waits for its task or objective, then starts the anthem once and
 * scales each light from its starting intensity.
 */
using System.Collections.Generic;
using UnityEngine;
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Minigames;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Stealth;

namespace AlienGame.Missions.Hockey
{
    /// <summary>Collect every jersey; each collected one switches on its alien jersey. Completes once the whole set
    /// has been swapped.</summary>
    public class JerseySwapObjective : Objective
    {
        public List<Collectible> jerseys = new List<Collectible>();
        public List<GameObject> alienJerseys = new List<GameObject>();
        /// <summary>
        /// Holds indices into jerseys, so each one is handled once; its count drives the display
        /// text and completion.
        /// </summary>
        private readonly HashSet<int> swapped = new HashSet<int>();

        public int Done { get { return swapped.Count; } }

        public override string DisplayText
        {
            get { return Completed ? description : string.Format("{0} ({1}/{2})", description, swapped.Count, jerseys.Count); }
        }

        private void Start()
        {
            foreach (GameObject g in alienJerseys) if (g) g.SetActive(false);
        }

        private void Update()
        {
            for (int i = 0; i < jerseys.Count; i++)
            {
                if (swapped.Contains(i) || !jerseys[i] || !jerseys[i].IsCollected) continue;
                swapped.Add(i);
                // Jerseys and alien jerseys are paired by index, and a missing partner only skips
                // the visual.
                if (i < alienJerseys.Count && alienJerseys[i])
                {
                    alienJerseys[i].SetActive(true);
                    AudioManager.PlayLocal("beam_arrive", alienJerseys[i].transform.position, 0.5f, 30f);
                }
                // the swap sound plays locally; the toast only goes out from the server
                if (Net.Net.IsServer && !Completed && swapped.Count < jerseys.Count)
                    Toasts.All(string.Format("Jersey swapped for an alien one! ({0}/{1})", swapped.Count, jerseys.Count));
            }

            // The Count > 0 check keeps an empty list from completing at once.
            if (Net.Net.IsServer && !Completed && jerseys.Count > 0 && swapped.Count >= jerseys.Count)
            {
                Toasts.All("The Castors will take the ice tomorrow dressed as ALIENS!");
                Complete();
            }
        }
    }

    /// <summary>The arena jumbotron. It shows the home board until the hack is solved, then the alien board; once the
    /// face objective is done, the face alternates with whichever board is up.</summary>
    public class JumbotronDisplay : MonoBehaviour
    {
        public Renderer[] screens;
        public Texture homeTexture;
        public Texture alienTexture;
        public Texture faceTexture;
        public float spin = 4f;
        public MinigameStation hack;
        public Objective faceObjective;
        private Material mat;
        private Texture current;
        private bool announced;

        private void Start()
        {
            if (screens == null || screens.Length == 0) return;
            // A copy, so texture changes leave the original shared material untouched.
            mat = new Material(screens[0].sharedMaterial);
            foreach (Renderer r in screens) if (r) r.sharedMaterial = mat; // all screens share one material
            Show(homeTexture);
        }

        private void Show(Texture t)
        {
            // Caching current avoids setting the texture every frame; a null texture leaves the
            // previous one showing.
            if (!mat || !t || current == t) return;
            current = t;
            // Sets both the named property and mainTexture, so whichever one the shader reads
            // picks up the change.
            mat.SetTexture("_BaseMap", t);
            mat.mainTexture = t;
        }

        private void Update()
        {
            transform.Rotate(0f, spin * Time.deltaTime, 0f, Space.World);
            bool bought = hack && hack.IsSolved;
            bool caught = faceObjective && faceObjective.Completed;
            // The sound plays once, locally on each peer.
            if (bought && !announced)
            {
                announced = true;
                AudioManager.PlayLocal("power_on", transform.position, 1f, 90f);
            }
            // The cycle is 8 seconds: the board for the first 4, then the face for the next 4. For
            // example, Time.time 13 gives 13 % 8 = 5, so the face shows.
            if (bought && caught) Show((Time.time % 8f) < 4f ? alienTexture : faceTexture);
            else if (bought) Show(alienTexture);
            else if (caught) Show((Time.time % 8f) < 4f ? homeTexture : faceTexture);
            else Show(homeTexture);
        }
    }

    /// <summary>Plays the alien anthem once the task is done or the objective is completed, and pulses the lights to
    /// its beat.</summary>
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
            // A null array is replaced with an empty one so the loops below run safely.
            if (pulseLights == null) pulseLights = new Light[0];
            baseIntensity = new float[pulseLights.Length];
            for (int i = 0; i < pulseLights.Length; i++)
                if (pulseLights[i]) baseIntensity[i] = pulseLights[i].intensity;
        }

        private void Update()
        {
            if (!playing)
            {
                // Either condition starts the anthem, and once it is playing nothing stops it.
                bool go = (task && task.IsDone) || (objective && objective.Completed);
                if (!go) return;
                playing = true;
                // parented to this object
                src = HockeySynth.PlayAt(HockeySynth.Anthem(), transform.position + Vector3.up * 2f, volume, 120f, true,
                    transform);
                src.spatialBlend = 0.6f;
                if (Net.Net.IsServer)
                    Toasts.All("The organ plays the ALIEN ANTHEM! The whole arena is humming along...");
            }
            if (!playing) return;
            // pulse the lights to the beat
            float pulse = Mathf.Pow(Mathf.Abs(Mathf.Sin(Time.time * Mathf.PI / 0.48f)), 4f);
            for (int i = 0; i < pulseLights.Length; i++)
                if (pulseLights[i]) pulseLights[i].intensity = baseIntensity[i] * (1f + pulse * 1.5f);
        }
    }
}
