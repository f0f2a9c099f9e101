using UnityEngine;
using AlienGame.AI;
using AlienGame.Net;

namespace AlienGame.Missions.Launch
{
    /// <summary>Give Chuck his first 0-g moment: while he is carried or falling, keep him high enough off the ground
    /// he stood on for long enough and the task is done.</summary>
    public class ZeroGObjective : Objective
    {
        public NPCBrain astronaut;
        public float liftHeight = 0.7f;   // Chuck counts as floating when this far off the ground
        public float holdSeconds = 0.5f;  // how long he must remain floating
        /// <summary>
        /// groundY stays NaN until he is first seen on his own feet.
        /// </summary>
        private float held, groundY = float.NaN;

        private void Update()
        {
            // Server only.
            if (Completed || !Net.Net.IsServer || !astronaut || !astronaut.isActiveAndEnabled) return;
            var st = astronaut.State;
            // uncarried: the ground height is wherever he's standing on his own
            if (st != BrainState.Carried && st != BrainState.Falling)
            {
                held = 0f;
                groundY = astronaut.transform.position.y;
                return;
            }
            // carried: measure from where he last stood on his own, so being grabbed alone doesn't count as floating
            if (float.IsNaN(groundY)) groundY = astronaut.transform.position.y;
            // Dipping below the lift height resets the timer, so he needs 0.5 s in a row at 0.7 m
            // or more.
            if (astronaut.transform.position.y - groundY < liftHeight) { held = 0f; return; }
            held += Time.deltaTime;
            if (held < holdSeconds) return;
            astronaut.Say("I'm FLOATING! Houston, I'm... I'm an ASTRONAUT!", 3f);
            Toasts.All("Chuck finally experiences zero-G! Twelve years of training, totally worth it.");
            Complete();
        }
    }
}
