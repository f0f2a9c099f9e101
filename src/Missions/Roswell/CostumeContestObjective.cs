/*
 * Runs a costume-contest objective in which a player must stand on a marked spot while every judge
 * has been won over. All peers keep the judges' score cards up to date, and once the objective is
 * completed each peer reveals the win objects and recolours the spotlight. Only the server does
 * the rest. It checks whether any player is on the mark and calms onlookers who see the player
 * there. While any judge is not yet won, it keeps progress at zero and issues throttled gripes and
 * hints. Once all judges are won, it counts up a hold timer and completes the objective when the
 * timer reaches `holdSeconds`.
 */
using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Net;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Roswell
{
    public class CostumeContestObjective : Objective
    {
        public Transform mark;
        public float radius = 1.4f;
        public List<NPCBrain> judges = new List<NPCBrain>();
        public float holdSeconds = 4f;
        [Tooltip("One score card per judge (shows ? / 4 / 10)")]
        public TextMesh[] cards;
        public Light spotlight;
        public GameObject[] showOnWin;

        static readonly string[] Compliments =
            { "WOW. Look at that costume!", "Is that latex? It looks SO real!",
              "Best costume this year, easy.", "Those eyes! How do they make them blink?!",
              "Somebody give that kid a trophy!" };
        static readonly string[] JudgeGripes =
            { "Hmm. A bit too green. Four.", "The antennae are clearly fake. Four.",
              "Seen better at the dollar store. Three." };

        /// <summary>
        /// Countdown timers in seconds that throttle toasts, onlooker compliments and judge gripes,
        /// and a flag for each one-time event. `announced` resets whenever the mark is left empty,
        /// but `shown` never resets.
        /// </summary>
        float hintCooldown, complimentCooldown, judgeLineCooldown;
        bool announced, shown;

        public float Progress { get; private set; }

        /// <summary>
        /// Counts a judge as won if it is hypnotized or no longer active and enabled. Null entries
        /// are not counted. An empty list gives 0 of 0, so the hold phase starts as soon as someone
        /// stands on the mark.
        /// </summary>
        public int JudgesWon
        {
            get
            {
                int won = 0;
                foreach (var b in judges)
                    if (b && (b.IsHypnotized || !b.isActiveAndEnabled)) won++; // a disabled judge counts as won over
                return won;
            }
        }

        /// <summary>
        /// The horizontal distance must be under `radius` (1.4 m by default) and the height
        /// difference under 1.5 m, so a player directly above or below the mark is not on it.
        /// </summary>
        bool OnMark(Vector3 p) =>
            RoswellKit.FlatDistance(p, mark.position) < radius && Mathf.Abs(p.y - mark.position.y) < 1.5f;

        public override string DisplayText =>
            Completed ? description : $"{description} (judges won over: {JudgesWon}/{judges.Count})";

        void Start()
        {
            // Hides the win objects at startup so that they appear only when the reveal in
            // LateUpdate runs.
            if (showOnWin != null) foreach (var g in showOnWin) if (g) g.SetActive(false);
        }

        void LateUpdate()
        {
            // The cooldowns tick on every peer, but only the server code below reads them.
            float dt = Time.deltaTime;
            hintCooldown -= dt;
            complimentCooldown -= dt;
            judgeLineCooldown -= dt;

            // Score cards show ? until a judge is won over.
            if (cards != null)
                for (int i = 0; i < cards.Length && i < judges.Count; i++)
                    if (cards[i]) cards[i].text = Completed || (judges[i] && judges[i].IsHypnotized) ? "10" : "?";

            // Runs once on each peer, the first frame that `Completed` is seen as true.
            if (Completed && !shown)
            {
                shown = true;
                if (showOnWin != null) foreach (var g in showOnWin) if (g) g.SetActive(true);
                if (spotlight) spotlight.color = new Color(0.5f, 1f, 0.55f);
            }

            // Everything below runs on the server only, and it needs `mark` to be assigned.
            if (!Net.Net.IsServer || !mark) return;

            bool anyone = false;
            foreach (var p in RoswellKit.PlayerPositions())
                if (OnMark(p)) { anyone = true; break; }

            if (!anyone)
            {
                // Leaving the mark empty throws away the hold progress and re-arms the
                // announcement, so returning starts the full `holdSeconds` again.
                Progress = 0f;
                announced = false;
                return;
            }

            // Onlookers who spot the player on the mark take it for a costume.
            foreach (var perc in NPCPerception.All)
            {
                // NPCs that are already Alerted are left alone. Only those who currently see the
                // player and are below Alerted get calmed.
                if (!perc || perc.IsDisabled || !perc.CanSeePlayer || perc.State == AwarenessState.Alerted) continue;
                // The player must have been last seen within `radius + 1` (2.4 m by default) of
                // the mark horizontally.
                if (RoswellKit.FlatDistance(perc.LastKnownPlayerPos, mark.position) > radius + 1f) continue;
                // Calming runs every frame the NPC sees the player there, so its awareness cannot
                // build up.
                perc.ResetAwareness();
                // One cooldown covers all onlookers, so there is at most one compliment every 6 s.
                // The cooldown is spent even if the chosen NPC is a judge or not human and
                // therefore says nothing.
                if (complimentCooldown <= 0f)
                {
                    complimentCooldown = 6f;
                    var npc = perc.GetComponent<NPCBrain>();
                    if (npc && npc.kind == NPCKind.Human && !judges.Contains(npc))
                        npc.Say(Compliments[Random.Range(0, Compliments.Length)], 2.5f);
                }
            }
            // Onlookers keep getting calmed after completion. Only the contest logic stops here.
            if (Completed) return;

            if (JudgesWon < judges.Count)
            {
                // Progress is held at zero rather than decayed, so the hold can only start once
                // the last judge is won.
                Progress = 0f; // can't be bluff-held open: each judge must personally fall for it
                if (judgeLineCooldown <= 0f)
                {
                    judgeLineCooldown = 5f;
                    // Only the first active judge who is not hypnotized, in list order, speaks
                    // each time.
                    foreach (var jg in judges)
                        if (jg && jg.isActiveAndEnabled && !jg.IsHypnotized)
                        { jg.Say(JudgeGripes[Random.Range(0, JudgeGripes.Length)], 3f); break; }
                }
                if (hintCooldown <= 0f)
                {
                    hintCooldown = 9f;
                    // The toast text names three judges, but the count shown comes from the
                    // `judges` list.
                    Toasts.All($"The judges aren't impressed ({JudgesWon}/{judges.Count} won over). Hypnotize all three, then strike a pose!");
                }
                return;
            }

            if (!announced)
            {
                announced = true;
                Toasts.All("The judges are mesmerized... HOLD THAT POSE!");
            }
            // Hold time adds up frame by frame. With the default `holdSeconds` of 4, that is about
            // 240 frames at 60 fps.
            Progress += dt;
            if (Progress >= holdSeconds)
            {
                foreach (var jg in judges)
                    if (jg && jg.isActiveAndEnabled) jg.Say("TEN!", 3f);
                Toasts.All("10! 10! 10! The Best Alien Costume trophy goes to... a REAL alien. Nobody suspects a thing.");
                Audio.AudioManager.Play("minigame_win", mark.position, volume: 0.9f, pitchVariation: 0.02f, maxDist: 40f);
                // Everything above runs in the same frame that progress crosses `holdSeconds`, so
                // the lines and sound come just before completion.
                Complete();
            }
        }
    }
}
