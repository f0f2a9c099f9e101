using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// A crystal you turn (0-7 steps) until its mirror face points at the golem.
    /// The golem's beam bounces off the aimed face: you can hide behind it. Shatter
    /// it and that cover is gone until it regrows.
    /// </summary>
    public class MirrorPillar : MonoBehaviour, IInteractable, IServerInteractable
    {
        /// <summary>The spinning head, the mirror face on it (its own colour so you can see it's set), the warm glow.</summary>
        [Tooltip("The turning crystal")]
        public Transform head;
        public Renderer mirrorFace;
        public Light glow;
        /// <summary>Grab distance</summary>
        public float radius = 1.15f;
        /// <summary>How far off the golem the mirror may point and still bounce the beam back (degrees)</summary>
        [Tooltip("How far off the golem the mirror may point and still bounce the beam back (degrees)")]
        public float tolerance = 40f;
        /// <summary>
        /// Yaw is step × 45°, the same convention as LightPrism.
        /// </summary>
        [SerializeField] private int step;

        [HideInInspector] public int index;
        /// <summary>So the prompt knows which one's wanted</summary>
        public CrystalGolemBoss golem;
        private bool shattered;
        private float headScale = 1f;
        private Material aimedMat;
        private Material idleMat;
        private bool lastAimed;

        public int Step => step;
        public bool Shattered => shattered;

        /// <summary>the way this one's pointing.</summary>
        public Vector3 Facing => Quaternion.Euler(0f, step * 45f, 0f) * Vector3.forward;

        private void Awake()
        {
            // The aim shows on the mirror face as well as the beam, so you can
            // tell from a distance which pillar gives cover.
            aimedMat = MaterialLibrary.Toon(new Color(0.75f, 1f, 1f), 0f, new Color(1.6f, 3.2f, 3.6f));
            idleMat = MaterialLibrary.Toon(new Color(0.45f, 0.55f, 0.7f), 0f, new Color(0.25f, 0.35f, 0.5f));
        }

        private void Start()
        {
            if (head) { head.rotation = Quaternion.Euler(0f, step * 45f, 0f); }
            if (mirrorFace) { mirrorFace.sharedMaterial = idleMat; }
        }

        /// <summary>Whether this one's mirror is set to bounce the beam onto this point (the golem).</summary>
        public bool FacesPoint(Vector3 p)
        {
            var to = p - transform.position; to.y = 0f;
            // Never true while shattered, or for a point within 0.1 m horizontally.
            return !shattered && to.sqrMagnitude > 0.01f && Vector3.Angle(Facing, to) <= tolerance;
        }

        /// <summary>The step that turns its mirror towards this point.</summary>
        public int StepTowards(Vector3 p)
        {
            var to = p - transform.position;
            // Atan2(x, z) measures yaw from +Z the same way as Euler Y. A point at +X gives 90°,
            // which is step 2.
            float yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            // Rounds to the nearest 45°, so the result is within 22.5° of the point and inside the
            // default 40° tolerance. Negative yaws wrap: -90° gives -2, which becomes 6.
            return (((Mathf.RoundToInt(yaw / 45f)) % 8) + 8) % 8;
        }

        // ---- IInteractable ----
        public string GetPrompt(PlayerInteractor who)
        {
            if (!golem || !golem.Active || golem.Dead) { return null; }
            if (shattered) { return "Mirror shattered - it's regrowing..."; }
            return FacesPoint(golem.transform.position) ? "Mirror aimed at the golem - hide behind it!" : "Turn the mirror to face the golem";
        }

        public bool CanInteract(PlayerInteractor who)
        {
            // Offered only when turning would actually change the step.
            return golem && golem.Active && !golem.Dead && !shattered && StepTowards(golem.transform.position) != step;
        }

        public void Interact(PlayerInteractor who) => GameActions.InteractEntity(this);

        public void InteractServer(ulong byClient)
        {
            if (!golem || !golem.Active || golem.Dead || shattered) { return; }
            // Turn it to face the golem.
            DungeonNet.Send(GlimmerLevel.EvPillarTurn, transform.position, Vector3.zero, index, StepTowards(golem.transform.position));
        }

        /// <summary>Applies a facing step (wrapped to 0-7).</summary>
        public void SetStep(int s)
        {
            s = ((s % 8) + 8) % 8;
            if (s == step) { return; }
            step = s;
            AlienGame.Audio.AudioManager.PlayLocal("ui_rotate", transform.position + Vector3.up * 2f, 1f, 30f);
        }

        /// <summary>The mirror was shattered or has regrown.</summary>
        public void SetShattered(bool on)
        {
            // Repeats are ignored, so shatter and regrow effects fire once per change.
            if (on == shattered) { return; }
            shattered = on;
            var c = transform.position + Vector3.up * 3f;
            if (on)
            {
                CrystalFx.Shatter(c, 2.2f, new Color(0.7f, 0.5f, 1f), 14);
                AlienGame.Audio.AudioManager.PlayLocal("impact_ceramic", c, 1f, 60f);
            }
            else { AlienGame.Audio.AudioManager.PlayLocal("unshrink", c, 0.8f, 40f); }
        }

        private void Update()
        {
            if (!head) { return; }
            // The head turns smoothly towards its step rather than snapping.
            head.rotation = Quaternion.RotateTowards(head.rotation, Quaternion.Euler(0f, step * 45f, 0f), 300f * Time.deltaTime);
            // Shrinks at 6/s, about 0.16 s, and regrows at 0.8/s, about 1.2 s from 0.05 to 1.
            headScale = Mathf.MoveTowards(headScale, shattered ? 0.05f : 1f, Time.deltaTime * (shattered ? 6f : 0.8f));
            head.localScale = new Vector3(1f, headScale, 1f);
            // The fully shrunk 0.05 sits under this 0.06 cutoff, so a shattered head is hidden.
            head.gameObject.SetActive(headScale > 0.06f);
            bool aimed = golem && golem.Active && !golem.Dead && FacesPoint(golem.transform.position);
            // Swapped only on change. lastAimed starts false to match the idleMat set in Start.
            if (mirrorFace && aimed != lastAimed) { mirrorFace.sharedMaterial = aimed ? aimedMat : idleMat; }
            lastAimed = aimed;
            if (glow) { glow.intensity = aimed ? 2.2f + Mathf.Sin(Time.time * 6f) * 0.5f : 0.4f; }
        }
    }
}
