using AlienGame.Audio;
using AlienGame.Minigames;
using UnityEngine;

namespace AlienGame.Missions.Arcade
{
    // Mecha-Kaiju Showdown: the damaged robot powers up once its panel is solved,
    // lights up and raises its arm.
    public class MechaPower : MonoBehaviour
    {
        public MinigameStation panel;
        public Transform arm;
        public Renderer[] glowParts;         // head panel, chest core, gun tip
        public Material glowOn;
        public Light[] lights;
        public Transform[] searchlights;     // the head rig spot-lights patrol when the power's on
        public GameObject[] showOnPower;     // the searchlight tower
        public Vector3 raisedEuler = new Vector3(-165f, 0f, 0f);
        public float raiseSeconds = 4f;

        private Quaternion armRest;
        /// <summary>
        /// Any negative value means not yet powered. Once t reaches 0 it never goes back, so the
        /// power-up runs once even if the panel later reads unsolved.
        /// </summary>
        private float t = -1f;                // -1 until it starts

        public bool Powered => panel && panel.IsSolved;

        private void Awake()
        {
            if (arm) armRest = arm.localRotation;
            if (lights != null) foreach (var l in lights) if (l) l.enabled = false;
            if (showOnPower != null) foreach (var g in showOnPower) if (g) g.SetActive(false);
        }

        private void Update()
        {
            if (t < 0f)
            {
                if (!Powered) return;
                t = 0f;
                if (glowParts != null && glowOn)
                    foreach (var r in glowParts) if (r) r.sharedMaterial = glowOn;
                if (lights != null) foreach (var l in lights) if (l) l.enabled = true;
                if (showOnPower != null) foreach (var g in showOnPower) if (g) g.SetActive(true);
                AudioManager.PlayLocal("power_on", transform.position + Vector3.up * 8f, 1f, 80f);
            }
            t += Time.deltaTime;
            float u = Mathf.Clamp01(t / raiseSeconds);
            // Smoothstep easing, e.g. 0.25 becomes 0.156 and 0.5 stays 0.5. The arm starts and
            // stops gently.
            u = u * u * (3f - 2f * u);
            // The rotation is applied on top of the rest pose captured in Awake. With raiseSeconds
            // 4, the arm reaches raisedEuler after 4 s and holds there.
            if (arm) arm.localRotation = armRest * Quaternion.Euler(raisedEuler * u);
            // the searchlights swing their beams back and forth
            if (searchlights != null)
                for (int i = 0; i < searchlights.Length; i++)
                    if (searchlights[i])
                        searchlights[i].localRotation = Quaternion.Euler(
                            -65f + Mathf.Sin(Time.time * 0.6f + i * 2f) * 12f,
                            Mathf.Sin(Time.time * 0.35f + i) * 40f + i * 180f, 0f);
        }
    }
}
