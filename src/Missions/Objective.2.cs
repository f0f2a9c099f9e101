using System;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions
{
    public abstract class Objective : MonoBehaviour
    {
        public string description = "Do the thing";
        public bool isBonus;

        [Tooltip("Only active when at least this many players are in the game")]
        public int minPlayers = 1;
        public int order;

        [Tooltip("Bonus becomes a required objective at this player count (0 = never)")]
        public int primaryAtPlayers;
        public bool Completed { get; private set; }
        public bool Failed { get; private set; }
        public event Action<Objective> Changed;

        // On the host these decide for everyone else.  On a remote client the
        // host's sync decides, so a local overlap here must never flip state.
        protected void Complete()
        {
            // The first outcome sticks, so Complete and Fail raise Changed at most once per
            // objective.
            if (Completed || Failed)
            {
                return;
            }

            if (Net.Net.IsRemoteClient)
            {
                return;
            }

            Completed = true;
            Changed?.Invoke(this);
        }

        protected void Fail()
        {
            if (Completed || Failed)
            {
                return;
            }

            if (Net.Net.IsRemoteClient)
            {
                return;
            }

            Failed = true;
            Changed?.Invoke(this);
        }

        // Client-side sync path for the HUD mirror.
        public void MirrorCompleted()
        {
            // No remote-client check here, since this is how a client takes the host's result; the
            // guard keeps Changed from firing twice.
            if (Completed)
            {
                return;
            }

            Completed = true;
            Changed?.Invoke(this);
        }

        // Returns true if the objective is part of the mission for this player count.
        public bool ApplyScaling(int players)
        {
            if (players < minPlayers)
            {
                return false;
            }

            // Promotion is one-way: with primaryAtPlayers 3, a call with 4 players clears isBonus,
            // and a later call with 2 does not restore it.
            if (isBonus && primaryAtPlayers > 0 && players >= primaryAtPlayers)
            {
                isBonus = false;
            }

            return true;
        }

        public virtual string DisplayText => description;
    }
}
