using UnityEngine;
using AlienGame.Player;

namespace AlienGame.Missions.Launch
{
    /// <summary>A collect task up the tower: while the local player is still low down, the HUD suggests taking the
    /// tower elevator.</summary>
    public class RemoveBeforeFlightObjective : CollectObjective
    {
        public GantryElevator elevator;
        /// <summary>
        /// The hint shows while the local player is at or below 20 m world height, or when there is
        /// no local player. It is never shown without an elevator.
        /// </summary>
        public override string DisplayText => Completed || !elevator ? description : description + (PlayerController.Instance && PlayerController.Instance.transform.position.y > 20f ? "" : " (take the tower elevator)");
    }
}
