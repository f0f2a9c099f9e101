/*
 * Animates a fountain's water jets and lights. Until the linked station reports solved, the jets
 * bob gently around idleHeight. After that StartShow switches to a show that never stops: three
 * jet patterns cycle every twelve seconds, the lights cycle colour, and a looping backing track
 * fades out once musicSeconds have passed. Jet heights are eased toward their targets rather than
 * set directly.
 */
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Minigames;
using UnityEngine;

// The fountain idles until its minigame station is solved, then runs a looping jet show
// with colour-cycling lights and a backing track that fades out after a while.

namespace AlienGame.Missions.Vegas
{
    public class FountainShow : MonoBehaviour
    {
        public MinigameStation station;
        [Tooltip("Water columns: unit-height pieces scaled in Y from their base")]
        public Transform[] jets;
        public Transform centreJet;
        public float idleHeight = 0.6f;
        public float danceHeight = 7f;
        public Light[] lights;
        public float musicSeconds = 45f;

        bool dancing;
        float t;
        AudioSource music;
        Vector3[] baseScale;

        void Start() { baseScale = new Vector3[jets != null ? jets.Length : 0]; for (int i = 0; i < baseScale.Length; i++) baseScale[i] = jets[i] ? jets[i].localScale : Vector3.one; }

        void Update()
        {
            if (!dancing && station && station.IsSolved) StartShow();
            float now = Time.time;
            if (jets != null)
                for (int i = 0; i < jets.Length; i++)
                {
                    if (!jets[i]) continue;
                    float o;
                    // Idle height swings between 80% and 100% of idleHeight, with each jet offset
                    // by its index.
                    if (!dancing) o = idleHeight * (0.8f + 0.2f * Mathf.Sin(now * 2f + i));
                    else
                    {
                        float phase = (float)i / jets.Length * Mathf.PI * 2f;
                        // t from 0 to 4 s plays pattern 0, 4 to 8 s pattern 1, 8 to 12 s pattern
                        // 2, and then it repeats.
                        int part = (int)(t / 4f) % 3;  // cycles through three patterns, four seconds each
                        // Pattern 0 is a wave travelling around the ring. Pattern 1 is a chase,
                        // with each jet high for a quarter of a 0.625 s cycle and low otherwise.
                        // Pattern 2 pulses all jets together.
                        float pulse = part == 0 ? (0.5f + 0.5f * Mathf.Sin(now * 3.2f - phase * 2f))
                            : part == 1 ? (Mathf.Repeat(now * 1.6f - (float)i / jets.Length, 1f) < 0.25f ? 1f : 0.12f)
                            : Mathf.Pow(Mathf.Abs(Mathf.Sin(now * 2.4f)), 3f);
                        o = Mathf.Lerp(0.3f, danceHeight, pulse);
                    }
                    var s = baseScale[i];
                    // Lerp by deltaTime × 10 moves Y part of the way to the target each frame,
                    // smoothing jumps between patterns.
                    jets[i].localScale = new Vector3(s.x, Mathf.Lerp(jets[i].localScale.y, o, Time.deltaTime * 10f), s.z);
                }
            if (centreJet)
            {
                // While dancing, the centre jet swings between 2 and 1.6 × danceHeight, which is
                // 11.2 with the default 7.
                float o = dancing ? Mathf.Lerp(2f, danceHeight * 1.6f, 0.5f + 0.5f * Mathf.Sin(now * 1.3f)) : 1.2f + 0.1f * Mathf.Sin(now * 3f);
                var s = centreJet.localScale;
                centreJet.localScale = new Vector3(s.x, Mathf.Lerp(s.y, o, Time.deltaTime * 6f), s.z);
            }
            if (dancing)
            {
                t += Time.deltaTime;
                if (lights != null) for (int i = 0; i < lights.Length; i++) if (lights[i])
                    { lights[i].color = Color.HSVToRGB(Mathf.Repeat(now * 0.25f + (float)i / lights.Length, 1f), 0.8f, 1f); lights[i].intensity = 3f + Mathf.Sin(now * 5f + i) * 1.2f; }
                // Fades at 0.2 per second, so the starting 0.55 reaches silence about 2.75 s after
                // musicSeconds. The source keeps looping at zero volume.
                if (music && t > musicSeconds) music.volume = Mathf.MoveTowards(music.volume, 0, Time.deltaTime * 0.2f);
            }
        }

        void StartShow()
        {
            // dancing is set before the clip loads, so the show still runs if the clip is missing.
            dancing = true; t = 0;
            var clip = Resources.Load<AudioClip>("Audio/Music/karaoke_backing");
            if (!clip) return;
            var g = new GameObject("FountainMusic"); g.transform.SetParent(transform, false); g.transform.localPosition = Vector3.up * 2;
            music = g.AddComponent<AudioSource>();
            music.clip = clip; music.loop = true; music.spatialBlend = 1f; music.minDistance = 6f; music.maxDistance = 45f;
            music.rolloffMode = AudioRolloffMode.Linear; music.volume = 0.55f;
            music.Play();
        }
    }
}
