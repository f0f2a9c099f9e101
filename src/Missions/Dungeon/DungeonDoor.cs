/*
 * Shows a sealed door's open or closed state and animates it. The state lives in bit value 2 of a
 * sibling NetEntity's flags when one exists, and in a local bool otherwise. Only SetOpenServer
 * changes it, because the use key is refused. Each frame Update compares the state with the one
 * last shown, plays a sound when it changes, and eases an animation value toward 0 or 1. Apply
 * turns that value into the panel's height, the nav obstacle's on/off state and the lock light's
 * colour.
 */
using UnityEngine;
using UnityEngine.AI;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;

namespace AlienGame.Missions.Dungeon
{
    /// <summary>
    /// A locked door between dungeon rooms: sealed bulkhead that slides up when the encounter
    /// clears. The "Panel" child carries a carving nav obstacle so
    /// the door is impassable until it opens.
    /// </summary>
    public class DungeonDoor : MonoBehaviour, IInteractable
    {
        public Transform panel;
        [Tooltip("Starts open (e.g. a room's entry door until the crew is inside)")]
        public bool startOpen;
        public float openHeight = 3.6f;
        public Renderer lockLight;

        /// <summary>
        /// When present, this entity's flags are the state IsOpen reads, and the local bool is
        /// ignored.
        /// </summary>
        NetEntity entity;
        Vector3 closedPos;
        float t;          // 0 closed .. 1 open (client-side anim)
        bool open;
        bool lastShown;
        NavMeshObstacle carve;

        public bool IsOpen
        {
            get => entity ? (entity.flags & 2) != 0 : open;
        }

        void Awake()
        {
            entity = GetComponent<NetEntity>();
            if (!panel)
                panel = transform.Find("Panel");
            if (panel)
            {
                // Captured before the first Apply so that every raise is measured from the panel's
                // authored resting position.
                closedPos = panel.localPosition;
                // Wall plug while closed.
                carve = panel.GetComponent<NavMeshObstacle>();
                // An obstacle already on the panel is kept as it is; only a newly added one gets
                // carving and a unit box.
                if (!carve)
                {
                    carve = panel.gameObject.AddComponent<NavMeshObstacle>();
                    carve.carving = true;
                    carve.shape = NavMeshObstacleShape.Box;
                    carve.size = Vector3.one;
                }
            }
            if (startOpen)
                SetOpenServer(true);
            // Snapping t and lastShown to the state means a door that starts open neither slides
            // nor plays a sound on its first frame.
            t = IsOpen ? 1f : 0f;
            lastShown = IsOpen;
            Apply();
        }

        public void SetOpenServer(bool on)
        {
            open = on;
            if (entity)
            {
                if (on)
                    entity.flags |= 2;
                else
                    entity.flags = (byte)(entity.flags & ~2);
            }
        }

        // Locked doors don't respond to the use key (the encounter opens them).
        public string GetPrompt(PlayerInteractor who) => IsOpen ? null : "SEALED - clear this room to open it";
        public bool CanInteract(PlayerInteractor who) => false;
        public void Interact(PlayerInteractor who)
        {
        }

        void Update()
        {
            bool o = IsOpen;
            if (o != lastShown)
            {
                lastShown = o;
                AudioManager.PlayLocal(o ? "power_on" : "impact_metal", transform.position + Vector3.up * 1.5f, 0.8f, 30f);
            }
            float target = o ? 1f : 0f;
            // Once settled, Apply is skipped; it would otherwise rebuild the light's material
            // every frame.
            if (Mathf.Approximately(t, target))
                return;
            // Opening runs at 1.4 per second (about 0.71 s) and closing at 2.5 (0.4 s).
            t = Mathf.MoveTowards(t, target, Time.deltaTime * (o ? 1.4f : 2.5f));
            Apply();
        }

        void Apply()
        {
            if (panel)
                panel.localPosition = closedPos + Vector3.up * openHeight * Mathf.SmoothStep(0f, 1f, t);
            if (carve)
                carve.enabled = t < 0.5f; // closed until clearly open
            if (lockLight)
                lockLight.sharedMaterial = MaterialLibrary.Toon(
                    t > 0.5f ? new Color(0.3f, 1f, 0.45f) : new Color(1f, 0.25f, 0.2f), 0f,
                    t > 0.5f ? new Color(0.4f, 1.6f, 0.6f) : new Color(1.6f, 0.3f, 0.25f));
        }
    }
}
