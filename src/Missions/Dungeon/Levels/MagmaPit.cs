using UnityEngine;
using AlienGame.Player;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>Open magma pit over a box area. Falling in = magma damage and a
    /// yank back up to the catwalks (local move).</summary>
    public class MagmaPit : MonoBehaviour
    {
        [Tooltip("World-space box of the pit")]
        public Bounds area;
        public float surfaceY = -2f;      // anything below here counts as down the pit
        public float damage = 25f;
        public Transform returnPoint;     // where a dunked player is set down (on the lowest platform)
        float busyUntil;

        /// <summary>
        /// The vertical window runs from 12 m below to 0.2 m above the surface, so catwalks above
        /// the box are not counted.
        /// </summary>
        public bool InPit(Vector3 p) => p.x > area.min.x && p.x < area.max.x
            && p.z > area.min.z && p.z < area.max.z && p.y < surfaceY + 0.2f && p.y > surfaceY - 12f;

        void Update()
        {
            if (Time.time < busyUntil || !ForgeClock.LocalPlayerAlive(out var pc)) return;
            if (!InPit(pc.transform.position)) return;
            // A 1 s lockout stops one fall from hurting every frame before the teleport lands.
            busyUntil = Time.time + 1f;
            AlienGame.Boss.Mower.MowerAttacks.Puff(pc.transform.position + Vector3.up * 0.5f, 1.4f,
                new Color(1f, 0.5f, 0.15f), 1.5f);
            DungeonAttacks.Hurt(damage, "MAGMA! Stay on the catwalks!");
            // Only survivors are moved. Without a returnPoint, a player left in the pit takes this
            // hit again each second.
            if (!PlayerHealth.Local.Dead && returnPoint)
                pc.Teleport(returnPoint.position + Vector3.up * 0.1f, returnPoint.eulerAngles.y);
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1f, 0.4f, 0f);
            Gizmos.DrawWireCube(area.center, area.size);
        }
    }
}
