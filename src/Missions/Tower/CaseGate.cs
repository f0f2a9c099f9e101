using AlienGame.Audio;
using AlienGame.Minigames;
using UnityEngine;

namespace AlienGame.Missions.Tower
{
    /// <summary>
    /// The jewel house's case: the case lock minigame, then the glass hood rises out of the way and the
    /// crown cushions' collider goes on (beaming one off is the heist). Purely cosmetic, every peer
    /// watching MinigameStation.IsSolved.
    /// </summary>
    public class CaseGate : MonoBehaviour
    {
        public MinigameStation caseLock;
        public Transform hood;
        public float liftHeight = 1.5f;
        public float seconds = 2.2f;
        public Collider crownCollider;      // a beamable Collider on the crowns, off until the case opens
        public Light unlockedLight;

        /// <summary>
        /// -1 means waiting for the lock. 0..1 is the progress of the lift.
        /// </summary>
        float k = -1f;
        Vector3 hoodHome;

        void Start()
        {
            if (hood) hoodHome = hood.localPosition;
            if (crownCollider) crownCollider.enabled = false;
            if (unlockedLight) unlockedLight.enabled = false;
        }

        void Update()
        {
            if (k < 0f)
            {
                if (!caseLock || !caseLock.IsSolved) return;
                k = 0f;
                // The crowns become beamable the moment the lock is solved, before the hood
                // finishes rising.
                if (crownCollider) crownCollider.enabled = true;
                if (unlockedLight) unlockedLight.enabled = true;
                AudioManager.PlayLocal("wheel_open", transform.position + Vector3.up, 0.8f, 25f);
            }
            if (k >= 1f) return;
            k = Mathf.Min(1f, k + Time.deltaTime / seconds);
            // Eased lift from the home position: 1.5m over 2.2s by default.
            if (hood) hood.localPosition = hoodHome + Vector3.up * (liftHeight * Mathf.SmoothStep(0f, 1f, k));
        }
    }
}
