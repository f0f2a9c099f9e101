using UnityEngine;
using UnityEngine.InputSystem;
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Stealth;
using AlienGame.UI;

namespace AlienGame.Missions.Hollywood
{
    /// <summary>
    /// The main unit's take: set lamps and objects stay in their idle state until the cue
    /// objective completes, then the take starts rolling - lamps switch, a tone plays, the
    /// director calls ACTION (server) and the crane boom rises and sways.
    /// </summary>
    public class TakeRolling : MonoBehaviour
    {
        public Objective cue;
        public NPCBrain director;
        public GameObject[] showWhenRolling, hideWhenRolling;   // set upkeep lamps etc.
        [Tooltip("Crane boom (pivot at the fulcrum, arm along +Z)")]
        public Transform craneArm;
        public float craneLift = 24f, craneSwing = 18f;

        public bool Rolling { get; private set; }
        private Quaternion armBase;
        /// <summary>
        /// Starting from 0 at 0.35 per second, the boom reaches 1 in about 2.9 s.
        /// </summary>
        private float lift;          // 0.35/s towards 1 once rolling - the boom rises over ~3 s
        private float swingTime;

        void Start()
        {
            if (craneArm) armBase = craneArm.localRotation;
            // Lamps are forced into their idle state at start, whatever the scene had them set to.
            Apply(false);
        }

        void Apply(bool on)
        {
            if (showWhenRolling != null) foreach (var g in showWhenRolling) if (g) g.SetActive(on);
            if (hideWhenRolling != null) foreach (var g in hideWhenRolling) if (g) g.SetActive(!on);
        }

        void Update()
        {
            // Every peer polls the cue, so lamps and the crane switch locally once cue.Completed
            // is true there.
            if (!Rolling && cue && cue.Completed) StartRolling();

            if (!craneArm) return;
            // The boom also eases back down if Rolling ever becomes false.
            lift = Mathf.MoveTowards(lift, Rolling ? 1f : 0f, Time.deltaTime * 0.35f);
            if (Rolling) swingTime += Time.deltaTime;
            // SmoothStep eases the lift at both ends. The same factor scales the sway, so there is
            // no swing at rest.
            float l = Mathf.SmoothStep(0f, 1f, lift);
            // The sway period is 2π/0.25, about 25 s, with peaks of ±craneSwing degrees.
            float sway = Mathf.Sin(swingTime * 0.25f) * craneSwing * l;
            // Yaw is applied before pitch about the base rotation, so the arm swings around the
            // fulcrum and tilts up along its own axis.
            craneArm.localRotation = armBase * Quaternion.Euler(0f, sway, 0f)
                                   * Quaternion.Euler(-craneLift * l, 0f, 0f);
        }

        void StartRolling()
        {
            Rolling = true;
            Apply(true);
            AudioManager.PlayLocal("tone_4", transform.position, 0.8f, 60f);
            // Rolling, lamps and the tone are local. Only the server announces the take, so it is
            // said once.
            if (!Net.Net.IsServer) return;
            if (director && director.isActiveAndEnabled) director.Say("Aaaaand... ACTION!!", 3.5f);
            Toasts.All("QUIET ON SET! The cameras on Stage 7 are ROLLING...");
        }
    }
}
