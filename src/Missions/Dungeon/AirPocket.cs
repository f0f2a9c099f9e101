using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.Missions.Dungeon
{
    /// <summary>
    /// Marks a walkable patch of toxic ground, so there are spots in the poison bogs where the
    /// player can step (1.9.the-poison). HealthDrain reads the registry and stops draining inside
    /// one of these.
    /// </summary>
    public class AirPocket : MonoBehaviour
    {
        public static readonly List<AirPocket> All = new List<AirPocket>();
        public float radius = 2f;
        /// <summary>
        /// The registry follows enable state, so a disabled pocket stops protecting the player.
        /// </summary>
        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        public static bool Near(Vector3 p)
        {
            foreach (var a in All)
            {
                // The Unity null check skips pockets destroyed without being disabled first.
                if (!a) continue;
                // This is a 3D sphere test. With radius 2, a point 1.5 up and 1.5 across is 2.12
                // away and counts as outside.
                if ((a.transform.position - p).magnitude < a.radius) return true;
            }
            return false;
        }
    }
}
