/*
 * Once the minigame is solved, the server runs a timed party at the stage point. Decoy music
 * repeats every 3.9 s and a decoy noise pulse every 3 s for the set duration, drawing Earthlings
 * to the spot.
 */
using System.Collections;
using UnityEngine;
using AlienGame.Audio;
using AlienGame.Net;
using AlienGame.Minigames;
using AlienGame.Stealth;

namespace AlienGame.Missions
{
    // Minigame win triggers a short alien karaoke party: big decoy noise + music burst
    // to lure Earthlings toward the spot.
    public class KaraokeParty : MonoBehaviour
    {
        public Transform stagePoint;
        public float duration = 40f;
        public float noiseRadius = 30f;

        void Start()
        {
            var ms = GetComponent<MinigameStation>();
            // Only the server starts the party.
            if (ms) ms.Solved += () => { if (Net.Net.IsServer) StartCoroutine(Party()); };
        }

        IEnumerator Party()
        {
            Toasts.All("ALIEN KARAOKE! Everyone's heading to the stage to dance...");
            Vector3 p = stagePoint ? stagePoint.position : transform.position;
            // Both timers start at zero, so music and noise fire on the first frame.
            float t = 0, music = 0, lure = 0;
            while (t < duration)
            {
                t += Time.deltaTime; music -= Time.deltaTime; lure -= Time.deltaTime;
                if (music <= 0f) { music = 3.9f; AudioManager.Play("decoy_loop", p, 1f, 0f, 45f); }
                if (lure <= 0f) { lure = 3f; NoiseSystem.EmitLocal(p, noiseRadius, NoiseKind.Decoy, gameObject, false); }
                yield return null;
            }
        }
    }
}
