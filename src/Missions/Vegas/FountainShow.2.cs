/*
 * Animates a ring of fountain jets, a centre jet and lights. Before the linked station is solved,
 * the jets bob at idle height. Once it is solved, StartShow latches dancing on and starts looping
 * 3D music. Update then cycles three jet patterns every 4 seconds, cycles the light colours, and
 * fades the music out after musicSeconds. Jet heights are set by scaling each jet's Y axis toward
 * a target while keeping its starting X and Z scale.
 */
using UnityEngine;
using AlienGame.Minigames;
using AlienGame.Core;

namespace AlienGame.Missions.Vegas
{
    // The fountain's idle jets bob gently, then DANCE once the station is solved: three
    // alternating choreographies (wave sweep / traveling pulse / hold-then-drop) with music.
    public class FountainShow : MonoBehaviour
    {
        public MinigameStation station;
        [Tooltip("Water columns: unit-height pieces scaled in Y from their base")]
        public Transform[] jets;
        public Transform centreJet;
        public Light[] lights;
        public float idleHeight = 0.6f;
        public float danceHeight = 7f;
        public float musicSeconds = 45f;
        bool dancing;
        float t;
        AudioSource music;
        Vector3[] baseScale;

        void Start()
        {
            // baseScale lines up with jets by index; a null jet gets a unit scale.
            baseScale = new Vector3[jets != null ? jets.Length : 0];
            for (int i = 0; i < baseScale.Length; i++) baseScale[i] = jets[i] ? jets[i].localScale : Vector3.one;
        }

        void Update()
        {
            if (!dancing && station && station.IsSolved) StartShow();
            float now = Time.time;
            if (jets != null)
                for (int i = 0; i < jets.Length; i++)
                {
                    if (!jets[i]) continue;
                    float h;
                    // Idle height swings between 80% and 100% of idleHeight, offset by jet index
                    // so neighbours are out of step.
                    if (!dancing) h = idleHeight * (0.8f + 0.2f * Mathf.Sin(now * 2f + i));
                    else
                    {
                        // Each jet's phase is its fraction around the ring, in radians.
                        float ph = (float)i / jets.Length * Mathf.PI * 2f;
                        float wave, bounce;
                        // Show time t picks the pattern: every 4 s it moves to the next of three.
                        // At t = 9, (int)2.25 = 2 and 2 % 3 = 2, which is hold-then-drop.
                        switch ((int)(t / 4f) % 3)
                        {
                            // The phase is doubled, so two crests travel around the ring at once.
                            case 0: wave = 0.5f + 0.5f * Mathf.Sin(now * 3.2f - ph * 2f); bounce = wave; break;           // wave sweep
                            // Each jet is high for a quarter of a 0.625 s cycle, and the start of
                            // that window moves around the ring by index.
                            case 1: bounce = (Mathf.Repeat(now * 1.6f - (float)i / jets.Length, 1f) < 0.25f) ? 1f : 0.12f; break; // traveling pulse
                            default: bounce = Mathf.Pow(Mathf.Abs(Mathf.Sin(now * 2.4f)), 3f); break;                     // spire rocker: hold-then-drop
                        }
                        // bounce runs from 0 to 1 and maps to a height from 0.3 to danceHeight.
                        h = Mathf.Lerp(0.3f, danceHeight, bounce);
                    }
                    var s = baseScale[i];
                    // Eases the current Y scale toward the target at Time.deltaTime*10 per frame,
                    // so pattern changes blend rather than snap.
                    jets[i].localScale = new Vector3(s.x, Mathf.Lerp(jets[i].localScale.y, h, Time.deltaTime * 10f), s.z);
                }
            if (centreJet)
            {
                // While dancing, the centre swings between 2 and 1.6× danceHeight (11.2 with the
                // defaults); when idle it sits near 1.2.
                float h2 = dancing ? Mathf.Lerp(2f, danceHeight * 1.6f, 0.5f + 0.5f * Mathf.Sin(now * 1.3f)) : 1.2f + 0.1f * Mathf.Sin(now * 3f);
                var s = centreJet.localScale;
                centreJet.localScale = new Vector3(s.x, Mathf.Lerp(s.y, h2, Time.deltaTime * 6f), s.z);
            }
            if (dancing)
            {
                // t advances only during the show, so the pattern cycle starts from pattern 0.
                t += Time.deltaTime;
                if (lights != null)
                    for (int i = 0; i < lights.Length; i++)
                        if (lights[i])
                        {
                            // The hue cycles once every 4 s, and each light is offset by its share
                            // of the wheel.
                            lights[i].color = Color.HSVToRGB(Mathf.Repeat(now * 0.25f + (float)i / lights.Length, 1f), 0.8f, 1f);
                            lights[i].intensity = 3f + Mathf.Sin(now * 5f + i) * 1.2f;
                        }
                // Fades by 0.2 per second, so the default 0.55 volume falls silent about 2.75 s
                // after musicSeconds.
                if (music && t > musicSeconds) music.volume = Mathf.MoveTowards(music.volume, 0f, Time.deltaTime * 0.2f);
            }
        }

        /// <summary>
        /// Runs once, because dancing stays true. If the clip fails to load, the jets still dance
        /// with no music.
        /// </summary>
        void StartShow()
        {
            dancing = true;
            t = 0;
            var clip = Resources.Load<AudioClip>("Audio/Music/karaoke_backing");
            if (!clip) return;
            var go = new GameObject("FountainMusic");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * 2;
            music = go.AddComponent<AudioSource>();
            music.clip = clip;
            music.loop = true;
            // Fully 3D, with linear falloff from 6 to 45 units.
            music.spatialBlend = 1f;
            music.minDistance = 6;
            music.maxDistance = 45;
            music.rolloffMode = AudioRolloffMode.Linear;
            music.volume = 0.55f;
            music.Play();
        }
    }
}
