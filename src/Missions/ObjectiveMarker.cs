using UnityEngine;
using AlienGame.Minigames;

namespace AlienGame.Missions
{
    // Floating gold diamond over an in-world objective until it's done. Attach to the object
    // itself (it adds its own child marker).
    public class ObjectiveMarker : MonoBehaviour
    {
        /// <summary>
        /// Offset above this object's origin, in local units, where the diamond bobs.
        /// </summary>
        public float height = 0.55f;
        Transform diamond;
        MinigameStation station;
        Collectible collectible;

        void Start()
        {
            station = GetComponentInParent<MinigameStation>();
            collectible = GetComponentInParent<Collectible>();
            var d = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The marker cube must not block movement or be hit by traces, so its collider goes.
            Core.MaterialLibrary.SafeDestroy(d.GetComponent<Collider>());
            d.name = "Diamond"; d.layer = 13;
            diamond = d.transform; diamond.SetParent(transform, false);
            diamond.localScale = Vector3.one * 0.12f;
            d.GetComponent<Renderer>().sharedMaterial = Core.MaterialLibrary.Toon(
                new Color(1, 0.85f, 0.2f), rimPower: 0f, emission: new Color(2, 1.6f, 0.3f));
            // Cached once, so later edits to height only take effect on the next Start.
            basePos = Vector3.up * height;
        }

        Vector3 basePos;

        void Update()
        {
            // Only the diamond is hidden, so once solved or collected the marker
            // never shows again.
            if ((station && station.IsSolved) || (collectible && collectible.IsCollected))
            { diamond.gameObject.SetActive(false); return; }
            // Bobs 0.05 above and below the base at 2.5 rad/s, about one cycle every 2.5 s.
            diamond.localPosition = basePos + Vector3.up * Mathf.Sin(Time.time * 2.5f) * 0.05f;
            diamond.rotation = Quaternion.Euler(45, Time.time * 90f, 45);
        }
    }
}
