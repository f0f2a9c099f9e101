using UnityEngine;

namespace AlienGame.Missions.Dungeon
{
    /// <summary>
    /// The run's "reach a room" objective: completes once its room is fought
    /// through (stepping in isn't enough — the room must be CLEARED), and its
    /// status line is the room's live tally while you work.
    /// </summary>
    public class RoomClearObjective : Objective
    {
        public DungeonRoom room;

        public override string DisplayText
        {
            get
            {
                // Once the objective is complete, or when it has no room, only the bare
                // description shows.
                if (Completed || !room) return description;
                return description + "  (" + room.Status + ")";
            }
        }

        private void Update()
        {
            // Cleared is polled each frame. The Completed guard means Complete runs once.
            if (!Completed && room && room.Cleared) Complete();
        }
    }
}
