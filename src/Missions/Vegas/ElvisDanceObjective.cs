/*
 * Scores the time Elvis spends dancing next to a settled Holo-Decoy. On the server it re-picks the
 * nearest qualifying decoy every 0.2 s and asks Elvis to dance with it. While he dances it adds
 * frame time to a running total, and it completes once the total reaches danceSeconds. After
 * completion it reveals the showOnDone objects and keeps him dancing by any nearby decoy.
 */
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Net;
using AlienGame.Weapons;
using UnityEngine;

// Elvis dances with a settled Holo-Decoy that lands close enough to him.
// Enough total dancing completes the objective.

namespace AlienGame.Missions.Vegas
{
    public class ElvisDanceObjective : Objective
    {
        public NPCBrain elvis;
        [Tooltip("How close a settled Holo-Decoy must land to Elvis for him to notice it")]
        public float lureRadius = 11f;
        [Tooltip("Seconds of dancing needed in total")]
        public float danceSeconds = 4f;
        [Tooltip("Shown when he's done (spotlight, sparkles)")]
        public GameObject[] showOnDone;

        /// <summary>
        /// Total seconds danced; never reset, so separate short dances add up.
        /// </summary>
        float danced;
        float scanTimer;
        float lineTimer;
        DecoyInstance partner;

        static readonly string[] DanceLines = { "Uh-huh-huh! Now THAT'S a hunka hunka burnin' light!",
            "Shake, rattle and hologram, baby!", "You ain't nothin' but a hologram... and I love it!",
            "Thank you, little lady. Let's dance!" };

        public float Progress => Mathf.Clamp01(danced / danceSeconds);
        public override string DisplayText =>
            Completed || danced <= 0 ? description : $"{description} ({Mathf.RoundToInt(Progress * 100)}%)";

        void Start() { if (showOnDone != null) foreach (var g in showOnDone) if (g) g.SetActive(false); }

        void Update()
        {
            if (Completed)
            {
                if (showOnDone != null) foreach (var g in showOnDone) if (g && !g.activeSelf) g.SetActive(true);
                if (Net.Net.IsServer && elvis && FindPartner(out var mirror)) elvis.DanceWith(mirror.transform.position, 0.5f);
                return;
            }
            if (!elvis || !Net.Net.IsServer) return;
            scanTimer -= Time.deltaTime;
            if (scanTimer <= 0)
            {
                scanTimer = 0.2f;
                // A partner is kept while it stays settled; otherwise the nearest settled decoy
                // replaces it, or null if none is in range.
                if (!partner || !Settled(partner)) FindPartner(out partner);
                if (partner)
                {
                    bool wasDancing = elvis.IsDancing;
                    elvis.DanceWith(partner.transform.position, 0.6f);
                    // Speaks only when Elvis starts dancing and lineTimer has run out, so lines
                    // come at most once every four seconds.
                    if (!wasDancing && lineTimer <= 0)
                    {
                        elvis.Say(DanceLines[Random.Range(0, DanceLines.Length)], 3f);
                        lineTimer = 4f;
                    }
                }
            }
            lineTimer -= Time.deltaTime;
            // Counts every frame, not just on scans, while a partner exists and Elvis reports
            // dancing; with danceSeconds 4 that is about 240 frames at 60 fps.
            if (partner && elvis.IsDancing)
            {
                danced += Time.deltaTime;
                if (danced >= danceSeconds)
                {
                    Complete();
                    elvis.Say("Thank you... thank you very much. Elvis has left the building!", 5f);
                    Toasts.All("The King danced with a hologram! Viva Lost Wages!");
                    AudioManager.Play("minigame_win", elvis.transform.position, 1f, 0.02f, 40f);
                }
            }
        }

        static bool Settled(DecoyInstance d) => d && (!d.GetComponent<Rigidbody>() || d.GetComponent<Rigidbody>().isKinematic);

        /// <summary>
        /// Picks the nearest settled decoy within lureRadius on the ground plane, ignoring any more
        /// than 2.5 above or below Elvis. A decoy offset by (6, 1, 8) is 10 away, inside the
        /// default 11. Returns whether one was found.
        /// </summary>
        bool FindPartner(out DecoyInstance best)
        {
            best = null; float b = lureRadius;
            foreach (var d in FindObjectsByType<DecoyInstance>(FindObjectsSortMode.None))
            {
                if (!Settled(d)) continue;
                var off = d.transform.position - elvis.transform.position;
                if (Mathf.Abs(off.y) > 2.5f) continue;
                off.y = 0;
                if (off.magnitude < b) { b = off.magnitude; best = d; }
            }
            return best;
        }
    }
}
