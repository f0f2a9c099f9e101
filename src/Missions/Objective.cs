using System;
using UnityEngine;

namespace AlienGame.Missions
{
    /// <summary>
    /// One goal of a mission. Concrete objectives derive from this and call
    /// Complete() or Fail().
    /// </summary>
    public abstract class Objective : MonoBehaviour
    {
        public string description = "Do the thing";
        public bool isBonus;
        public int order;

        [Tooltip("Only active when at least this many players are in the game")]
        public int minPlayers = 1;

        [Tooltip("Bonus becomes a required objective at this player count (0 = never)")]
        public int primaryAtPlayers;

        public bool Completed { get; private set; }
        public bool Failed { get; private set; }
        public event Action<Objective> Changed;

        protected void Complete()
        {
            // The first outcome sticks. A completed objective can't fail, and a failed one can't
            // complete.
            if (Completed || Failed) return;
            // In a multiplayer session only the server's missions evaluate; a client's
            // objectives are driven by synced values instead.
            if (AlienGame.Net.Net.IsRemoteClient) return;
            Completed = true;
            Changed?.Invoke(this);
        }

        protected void Fail()
        {
            if (Completed || Failed) return;
            if (AlienGame.Net.Net.IsRemoteClient) return;
            Failed = true;
            Changed?.Invoke(this);
        }

        /// <summary>
        /// Skips the remote-client check and doesn't look at Failed, so a mirrored completion
        /// always lands.
        /// </summary>
        public void MirrorCompleted()    // used by clients adopting just this flag
        {
            if (Completed) return;
            Completed = true;
            Changed?.Invoke(this);
        }

        /// <summary>Returns false if this objective shouldn't exist at all for this lobby size.</summary>
        public bool ApplyScaling(int players)
        {
            // When this returns false, isBonus is left untouched.
            if (players < minPlayers) return false;
            // For example, primaryAtPlayers = 3 with 4 players makes the bonus required. 0 keeps
            // it a bonus at any size.
            if (isBonus && primaryAtPlayers > 0 && players >= primaryAtPlayers) isBonus = false;
            return true;
        }

        /// <summary>What the HUD/mission computer shows. Most objectives are static;
        /// override when progress fraction is interesting (e.g. "3/5 rescued").</summary>
        public virtual string DisplayText => description;
    }
}
