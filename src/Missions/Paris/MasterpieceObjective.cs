/*
 * Keeps the masterpiece item from being collected until the cage minigame station reports solved.
 * It does this by turning off the item's colliders and showing red beams and a red light, then
 * opens once in Update.
 */
using Net = AlienGame.Net.Net;
using AlienGame.Minigames;
using AlienGame.Weapons;
using UnityEngine;
using AlienGame.Audio;

namespace AlienGame.Missions.Paris
{
    /// <summary>"THE MONA CHICKA": the masterpiece sits in a red laser cage — nothing can be taken
    /// until the cage minigame is solved.</summary>
    public class MasterpieceObjective : CollectObjective
    {
        public MinigameStation cage;
        [Tooltip("Red cage beams, switched off once the cage is bypassed")]
        public GameObject[] cageBeams;
        public Light cageLight;

        private Collider[] cols;
        private bool open;

        private void Awake()
        {
            // Inactive children are included, so colliders on hidden parts are also toggled.
            if (item) cols = item.GetComponentsInChildren<Collider>(true);
            SetOpen(false);
        }

        private void SetOpen(bool on)
        {
            open = on;
            // Closed means the item's colliders are disabled, so nothing can touch or pick it up.
            if (cols != null) foreach (var c in cols) if (c) c.enabled = on;
            if (cageBeams != null) foreach (var b in cageBeams) if (b) b.SetActive(!on);
            if (cageLight) cageLight.color = on ? new Color(0.4f, 1f, 0.5f) : new Color(1f, 0.2f, 0.2f);
        }

        private void Update()
        {
            // The cage opens only once and nothing here ever closes it again.
            if (!open && cage && cage.IsSolved)
            {
                SetOpen(true);
                AudioManager.PlayLocal("power_on", cage.transform.position, 0.8f, 30f);
            }
        }

        public bool CageOpen => open;
        public override string DisplayText
            => Completed || !cage ? description : description + (cage.IsSolved ? " (cage bypassed: take it!)" : " (bypass the laser cage)");
    }
}
