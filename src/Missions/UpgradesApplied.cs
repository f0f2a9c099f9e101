using UnityEngine;

namespace AlienGame.Missions
{
    /// <summary>Marker component.</summary>
    public class UpgradesApplied : MonoBehaviour { }
}
