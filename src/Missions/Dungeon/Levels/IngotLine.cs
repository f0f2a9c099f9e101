/*
 * Slides each ingot along the straight from–to segment on the level clock, shrinks it near either
 * end, and burns and shoves the local player who stands inside a full-size ingot's box. Positions
 * come only from Time.timeSinceLevelLoad and the ingot's index. One cooldown field gates damage
 * for the whole line.
 */
using UnityEngine;
using AlienGame.Player;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>Hot ingots sliding along an overhead conveyor. Pure flavour +
    /// hazard: cosmetic movement (no network objects), local hit checks.</summary>
    public class IngotLine : MonoBehaviour
    {
        public Vector3 from, to;
        [Tooltip("Half extents of an ingot's burn box (along the belt, across, up)")]
        public Vector3 half = new Vector3(0.75f, 0.6f, 0.45f);
        public float speed = 2.6f;
        public float damage = 14f;
        public Transform[] ingots;
        float hurtAt;

        void Update()
        {
            if (ingots == null || ingots.Length == 0) return;
            Vector3 dir = to - from;
            float len = dir.magnitude;
            if (len < 0.1f) return;
            dir /= len;
            // Spreads the ingots evenly: with len 10 and 4 ingots, step is 2.5, so at load time
            // they sit at 0, 2.5, 5 and 7.5, and Mathf.Repeat wraps each one back to the start.
            float step = len / ingots.Length;
            var rot = Quaternion.LookRotation(Vector3.Cross(dir, Vector3.up), Vector3.up);
            // one local player lookup per frame serves every ingot
            ForgeClock.LocalPlayerAlive(out var pc);
            bool alive = pc && PlayerHealth.Local && !PlayerHealth.Local.Dead;
            for (int i = 0; i < ingots.Length; i++)
            {
                var tr = ingots[i];
                if (!tr) continue;
                float along = Mathf.Repeat(Time.timeSinceLevelLoad * speed + i * step, len);
                tr.position = from + dir * along;
                tr.rotation = rot;
                // Within 0.6 of either end an ingot shrinks, e.g. along 0.3 gives fade 0.5 and
                // scale 0.6. Only a fade of at least 0.8, which is 0.48 or more from each end, can
                // burn.
                float fade = Mathf.Clamp01(Mathf.Min(along, len - along) / 0.6f);
                tr.localScale = Vector3.one * Mathf.Lerp(0.2f, 1f, fade); // sink into the mouths
                if (!alive || Time.time < hurtAt || fade < 0.8f) continue;
                var rel = pc.transform.position + Vector3.up * 0.4f - tr.position;
                float a = Vector3.Dot(rel, dir), h = rel.y, lat = Vector3.Dot(rel, Vector3.Cross(dir, Vector3.up));
                // With the default half, the player's point 0.4 above their position must be
                // within 1.1 along the belt and 0.8 across it, and between 0.8 below and 1.2 above
                // the ingot.
                if (Mathf.Abs(a) < half.x + 0.35f && Mathf.Abs(lat) < half.z + 0.35f && h < half.y + 0.6f && h > -0.8f)
                {
                    // hurtAt is shared by every ingot, so after a hit none can hurt again for 0.8
                    // seconds.
                    hurtAt = Time.time + 0.8f;
                    DungeonAttacks.Hurt(damage, "HOT INGOT!");
                    pc.Shove(dir * 6f + Vector3.up * 3f);
                }
            }
        }
    }
}
