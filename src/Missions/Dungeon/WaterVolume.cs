/*
 * Registers each enabled pool in a static list and answers spatial queries against all of them.
 * Each pool is an axis-aligned box centred on its transform position with the given size; rotation
 * and scale play no part. At and Submerged scan the list in registration order, so where pools
 * overlap, the earliest-enabled one wins. ClampInWater takes the pool nearest to a point and pulls
 * the point just inside its walls.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.Missions.Dungeon
{
    /// <summary>
    /// A pool of water: flat surface, a tint, and current.
    /// Purely spatial shared state - every machine computes the same via All.
    /// </summary>
    public class WaterVolume : MonoBehaviour
    {
        public static readonly List<WaterVolume> All = new List<WaterVolume>();

        [Tooltip("Seconds of air a full tank lasts")]
        public float airSeconds = 35f;
        public bool breathable; // swim freely, no air meter
        [Tooltip("Push on anyone swimming in it, m/s")]
        public Vector3 current;
        public Vector3 size = new Vector3(20f, 6f, 20f);
        public Color tint = new Color(0.1f, 0.45f, 0.55f, 0.35f);

        public Bounds WorldBounds => new Bounds(transform.position, size);
        /// <summary>
        /// This is the top face of the box: a pool at y 0 with size.y 6 has its surface at 3.
        /// </summary>
        public float Surface => transform.position.y + size.y / 2f;

        /// <summary>
        /// OnEnable and OnDisable keep All equal to the set of enabled pools; the null checks in
        /// the queries skip destroyed entries.
        /// </summary>
        void OnEnable() { All.Add(this); WaterFx.Ensure(); }
        void OnDisable() { All.Remove(this); }

        public bool Contains(Vector3 p) => WorldBounds.Contains(p);

        public static bool Submerged(Vector3 p)
        {
            for (int i = 0; i < All.Count; i++)
                if (All[i] && All[i].Contains(p)) return true;
            return false;
        }

        public static WaterVolume At(Vector3 p)
        {
            for (int i = 0; i < All.Count; i++)
                if (All[i] && All[i].Contains(p)) return All[i];
            return null;
        }

        public static Vector3 ClampInWater(Vector3 p)
        {
            WaterVolume best = null; float bestSq = float.MaxValue;
            foreach (var w in All)
            {
                if (!w) continue;
                // The distance is zero for any pool that contains the point, so a point inside a
                // pool stays with the first such pool.
                float d = (w.WorldBounds.ClosestPoint(p) - p).sqrMagnitude;
                if (d < bestSq) { bestSq = d; best = w; }
            }
            // With no pools registered, the point is returned unchanged.
            if (!best) return p;
            var b = best.WorldBounds;
            // Inner margins are 0.5 on each wall and 0.6 under the surface. For a pool at y 0 with
            // size.y 6, y is held between -2.5 and 2.4.
            return new Vector3(Mathf.Clamp(p.x, b.min.x + 0.5f, b.max.x - 0.5f),
                               Mathf.Clamp(p.y, b.min.y + 0.5f, b.max.y - 0.6f),
                               Mathf.Clamp(p.z, b.min.z + 0.5f, b.max.z - 0.5f));
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.2f, 0.6f, 1f, 0.25f);
            Gizmos.DrawCube(transform.position, size);
        }
    }
}
