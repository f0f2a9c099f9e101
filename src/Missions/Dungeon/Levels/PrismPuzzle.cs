using System.Collections.Generic;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// The geode lock. The laser's beam runs straight from its emitter; each light
    /// crystal you spin to 0-7 steps of 45° redirects it along its facing, and it
    /// ends at the lock's receiver. When the host sees it lit, it's solved for
    /// everyone. Flat beam maths (ray vs circle per crystal) rather than geometry -
    /// and the painted line is made of the same points the maths saw.
    /// </summary>
    public class PrismPuzzle : MonoBehaviour, IRoomTask
    {
        /// <summary>
        /// Reused every frame so Trace doesn't allocate a new list.
        /// </summary>
        private readonly List<Vector3> pts = new List<Vector3>();
        [HideInInspector] public int index;
        /// <summary>The laser's muzzle: light leaves along its forward (flattened)</summary>
        [Tooltip("The laser's muzzle: light leaves along its forward (flattened)")]
        public Transform emitter;
        public LightPrism[] prisms;
        public Transform receiver;
        public float receiverRadius = 1.1f;
        public float prismRadius = 0.7f;
        /// <summary>The turn each crystal needs (QA / tests)</summary>
        [Tooltip("The turn each crystal needs (QA / tests)")]
        public int[] solution;
        public Color beamColor = new Color(0.55f, 0.95f, 1f);
        public Renderer receiverGlow;
        public Light receiverLight;
        private LineRenderer line;
        private bool done;
        private bool shown;

        public bool Done => done;
        public Vector3 Position => receiver ? receiver.position : transform.position;
        /// <summary>Whether the beam's reaching the receiver right now.</summary>
        public bool Lit { get; private set; }

        private void Awake()
        {
            var rend = new GameObject("PuzzleBeam");
            rend.transform.SetParent(transform, false);
            line = rend.AddComponent<LineRenderer>();
            // Bright, with no vertical fade.
            var mat = Core.MaterialLibrary.BeamInstance(new Color(beamColor.r * 2.5f, beamColor.g * 2.5f, beamColor.b * 2.5f, 0.9f));
            mat.SetFloat("_VerticalFade", 0f);
            line.sharedMaterial = mat;
            line.widthMultiplier = 0.16f;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Gives each crystal its puzzle, so its prompt and interaction stop once Done.
            foreach (var pr in prisms) { if (pr) { pr.puzzle = this; } }
        }

        /// <summary>
        /// The beam's path from the emitter to wherever it ends (receiver or a dead
        /// end). Same maths everywhere: host's the check, clients' is the picture.
        /// </summary>
        public bool Trace(List<Vector3> into)
        {
            // into may be null when only the lit result is wanted.
            into?.Clear();
            if (!emitter) { return false; }
            // The whole path stays at the emitter's height. Hits are tested on the flat plane, and
            // only the wall raycasts use this height.
            float y = emitter.position.y;
            var o = emitter.position;
            var dir = emitter.forward; dir.y = 0f; dir.Normalize();
            into?.Add(o);
            // Skips the crystal just left, since the ray now starts at its centre.
            LightPrism last = null;
            // The cap ends paths that cycle between crystals, because last only excludes the
            // previous one (A→B→A).
            for (int bounce = 0; bounce < 10; bounce++)
            {
                // Nearest thing the ray meets going this way: a wall (ends it),
                // or a crystal / the receiver (a circle around it on the floor plane).
                float best = 60f;
                if (Physics.Raycast(o, dir, out var wall, 60f, DungeonAttacks.EnvMask, QueryTriggerInteraction.Ignore)) { best = wall.distance; }
                LightPrism hitPr = null;
                foreach (var pr in prisms)
                {
                    if (!pr || pr == last) { continue; }
                    if (RayHit(o, dir, pr.Centre, prismRadius, out float t) && t < best) { best = t; hitPr = pr; }
                }
                bool hitReceiver = false;
                // The receiver wins ties and overrides a farther crystal. Anything closer, wall or
                // crystal, blocks it.
                if (receiver && RayHit(o, dir, receiver.position, receiverRadius, out float tr) && tr <= best) { best = tr; hitReceiver = true; hitPr = null; }
                if (hitPr)
                {
                    // Bends at the crystal's centre, wherever the ray crossed its circle.
                    o = new Vector3(hitPr.Centre.x, y, hitPr.Centre.z);
                    into?.Add(o);
                    dir = hitPr.Facing;
                    last = hitPr;
                    continue;
                }
                into?.Add(hitReceiver ? new Vector3(receiver.position.x, y, receiver.position.z) : o + dir * best);
                return hitReceiver;
            }
            return false; // it bounced round too many times
        }

        private static bool RayHit(Vector3 o, Vector3 dir, Vector3 c, float r, out float along)
        {
            var to = c - o; to.y = 0f;
            along = Vector3.Dot(to, dir);
            // Anything behind the origin, or less than 0.2 ahead, is ignored.
            if (along < 0.2f) { return false; }
            var perp2 = to - dir * along;
            // Tests closest approach, and along is the distance to the centre's projection. A
            // centre 5 ahead and 0.5 aside hits at 5 when r is 0.7.
            return perp2.magnitude < r;
        }

        private void Update()
        {
            // Everyone draws the same path; only the host marks it done when lit
            // (the state is then sent to everyone).
            Lit = Trace(pts);
            line.positionCount = pts.Count;
            for (int i = 0; i < pts.Count; i++) { line.SetPosition(i, pts[i]); }
            line.widthMultiplier = 0.14f + Mathf.Sin(Time.time * 20f) * 0.02f;
            // Only the host completes. Clients just draw the path.
            if (Lit && !done && Net.Net.IsServer) { CompleteServer(); }
            if (receiverLight) { receiverLight.intensity = done ? 3f + Mathf.Sin(Time.time * 3f) * 0.6f : (Lit ? 2f : 0.6f); }
        }

        /// <summary>Server: marks the puzzle solved and tells everyone.</summary>
        public void CompleteServer()
        {
            if (done) { return; }
            DungeonNet.Send(GlimmerLevel.EvPuzzleSolved, Position, Vector3.zero, index, 1f);
            done = true;
        }

        /// <summary>Everyone's task's solved now (state from the host, not a beam seen on this screen).</summary>
        public void OnSolved()
        {
            // done is set even if effects already ran. shown keeps the effects to once.
            done = true;
            if (shown) { return; }
            shown = true;
            if (receiverGlow) { receiverGlow.sharedMaterial = Core.MaterialLibrary.Toon(new Color(0.7f, 0.5f, 1f), 0f, new Color(2.2f, 1.6f, 3.2f)); }
            AlienGame.Audio.AudioManager.PlayStinger("stinger_objective", 0.5f);
            AlienGame.Audio.AudioManager.PlayLocal("power_on", Position, 0.9f, 40f);
            AlienGame.UI.PlayerHUD.Instance?.ShowToast("The geode lock drinks the light... something deep in the caves wakes up.");
        }
    }
}
