/*
 * Runs server-side each LateUpdate: progress counts up only while at least one player is on the
 * mark, the actor is off set and the camera, if assigned, is rolling. Leaving the mark zeroes it;
 * an actor still on set zeroes it and posts a throttled hint. Crew who see the player near the
 * mark have their awareness reset.
 */
using UnityEngine;
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Net;
using AlienGame.Stealth;

namespace AlienGame.Missions.Hollywood
{
    /// <summary>
    /// Stunt double: get Gary off set, then stand on the star's mark. Crew members who see
    /// you on the mark drop their awareness and compliment "Gary". Hold the mark while the
    /// camera rolls for the hold time to complete the objective.
    /// </summary>
    public class StandInObjective : Objective
    {
        public Transform mark;
        public NPCBrain actor;
        public MovieCamera bCamera;
        public float radius = 1.3f;
        [Tooltip("Gary counts as gone beyond this distance from the mark (or abducted / stunned / hypnotized)")]
        public float actorAwayDistance = 7f;
        public float holdSeconds = 6f;
        public float Progress { get; private set; }

        public bool ActorOnSet
        {
            get
            {
                // A missing, disabled or knocked-out actor counts as off set; the listed states
                // also count as off set, and any other state depends on distance to the mark.
                if (!actor || !actor.isActiveAndEnabled || actor.KnockedOut) return false;
                switch (actor.State)
                {
                    case BrainState.Abducted: case BrainState.Stunned: case BrainState.Hypnotized:
                    case BrainState.Commanded: case BrainState.Carried: case BrainState.Falling: return false;
                }
                return HollywoodSet.FlatDistance(actor.transform.position, mark.position) < actorAwayDistance;
            }
        }
        /// <summary>
        /// Within radius on the flat (1.3 m by default) and 1.5 m vertically.
        /// </summary>
        bool OnMark(Vector3 p) => HollywoodSet.FlatDistance(p, mark.position) < radius
            && Mathf.Abs(p.y - mark.position.y) < 1.5f;

        /// <summary>
        /// The hint suffix depends only on the actor being enabled, not on distance.
        /// </summary>
        public override string DisplayText => Completed ? description
            : (actor != null && actor.isActiveAndEnabled) ? description + " (once Gary's out of the way)" : description;

        static readonly string[] Compliments =
        {
            "Gary, the new suit looks SO real!", "Love the commitment, Gary!",
            "Whoa. Gary's really in character tonight.", "Who did Gary's makeup? Give them a raise!",
            "Gary! You've been working out!"
        };
        private float hintCooldown, complimentCooldown;
        private bool announced;

        void LateUpdate()
        {
            float dt = Time.deltaTime;
            // Cooldowns tick on every instance, server or not.
            hintCooldown -= dt; complimentCooldown -= dt;
            if (!Net.Net.IsServer || !mark) return;

            bool onMark = false;
            foreach (var p in HollywoodSet.PlayerPositions()) if (OnMark(p)) onMark = true;
            // Clearing announced lets the hold toast repeat on the next attempt.
            if (!onMark) { Progress = 0f; announced = false; return; }

            if (ActorOnSet)
            {
                Progress = 0f;
                if (hintCooldown <= 0f)
                {
                    hintCooldown = 8f;
                    Toasts.All("Gary's still on set in his rubber suit - two aliens on one mark won't fool anyone. Get him out of the picture!");
                }
                return;
            }

            // the crew reads the alien on the mark as Gary's stand-in, not an intruder
            foreach (var np in NPCPerception.All)
            {
                if (!np || np.IsDisabled || !np.CanSeePlayer || np.State == AwarenessState.Alerted) continue;
                // Uses the perception's last known player position with 0.8 m slack: 2.1 m from
                // the mark at the default radius.
                if (HollywoodSet.FlatDistance(np.LastKnownPlayerPos, mark.position) > radius + 0.8f) continue;
                np.ResetAwareness();
                // One cooldown for the whole crew: at most one compliment per 7 s, though every
                // qualifying perception is still reset.
                if (complimentCooldown <= 0f)
                {
                    complimentCooldown = 7f;
                    var b = np.GetComponent<NPCBrain>();
                    if (b && b.kind == NPCKind.Human)
                        b.Say(Compliments[Random.Range(0, Compliments.Length)], 2.5f);
                }
            }

            // After completion the crew keeps being calmed while someone holds the mark.
            if (Completed) return;
            if (bCamera && !bCamera.Rolling) return;                  // stand-in only counts on the real take
            if (!announced) { announced = true; Toasts.All("The crew thinks you're Gary in the rubber suit! Hold your mark..."); }
            // A pause in rolling returns before this line without zeroing Progress, so the hold
            // resumes; stepping off the mark for one frame restarts it from 0.
            Progress += dt;
            if (Progress >= holdSeconds)
            {
                Toasts.All("\"...AND CUT! Gary, that was BRILLIANT!\" A real alien just stole the show.");
                AudioManager.Play("minigame_win", mark.position, 0.8f, 0.02f, 30f);
                Complete();
            }
        }
    }
}
