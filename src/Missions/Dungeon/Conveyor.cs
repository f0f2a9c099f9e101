using UnityEngine;

namespace AlienGame.Missions.Dungeon
{
    /// <summary>
    /// A slab the player is pushed along. CharacterController has no velocity of its own, so this
    /// can't be a physics friction volume: PlayerController reads Push while the player stands on
    /// it (1.9.voyage-two: factory floor).
    /// </summary>
    public class Conveyor : MonoBehaviour
    {
        public float speed = 3f;
        public Transform stripes;     // optional: streamed so it reads as a belt, not a wish

        Vector3 s0;
        float off;

        /// <summary>
        /// World units per second along the slab's forward. A negative speed runs it backwards.
        /// </summary>
        public Vector3 Push => transform.forward * speed;

        void Start()
        {
            if (!stripes) stripes = transform.Find("Stripes");
            if (stripes) s0 = stripes.localPosition;
        }

        void Update()
        {
            if (!stripes) return;
            // Wraps to 0..1, so the stripes creep forward and snap back by one unit. At speed 3
            // and dt 0.1 they move 0.3 per frame. The stripe pattern must repeat every unit to
            // hide the snap.
            off = Mathf.Repeat(off + speed * Time.deltaTime, 1f);
            stripes.localPosition = s0 + Vector3.forward * off;
        }
    }
}
