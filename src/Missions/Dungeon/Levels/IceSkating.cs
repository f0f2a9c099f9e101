using AlienGame.Boss.Mower;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// Skating: while you're grounded on a slippery ice surface your velocity bends
    /// towards where you're pushing, slowly, at that surface's traction. The loose
    /// speed carries you on after you change direction. Off the ice it follows your
    /// movement exactly.
    /// </summary>
    public class IceSkating : MonoBehaviour
    {
        public static IceSkating Instance { get; private set; }

        /// <summary>The character is currently moving like it's on ice (HUD / footstep QA).</summary>
        public bool OnIce { get; private set; }

        /// <summary>The extra velocity you're sliding on (QA).</summary>
        public Vector3 Slide => slide;

        private Vector3 slide;
        private Vector3 lastWant;
        private CharacterController cc;
        private PlayerController owner;
        private float scrapeAt;

        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) { Instance = null; } }

        private void LateUpdate()
        {
            var p = PlayerController.Instance;
            if (!p) { return; }
            // A new local player starts with no slide and a fresh controller, so it doesn't
            // inherit the previous player's drift.
            if (owner != p) { owner = p; cc = p.GetComponent<CharacterController>(); slide = Vector3.zero; }
            if (!cc || !cc.enabled) { return; }
            float dt = Time.deltaTime;
            // What they're trying to do: their own movement this frame.
            var want = p.Velocity; want.y = 0f;
            var over = (p.IsGrounded && !p.IsSwimming) ? IceUnder(p.transform.position) : null;
            bool wasOn = OnIce;
            OnIce = over;
            // The frame-to-frame change in wanted velocity. lastWant is updated before the off-ice
            // return, so stepping onto ice never sees a stale jump.
            var push = want - lastWant;
            lastWant = want;
            if (!OnIce) { slide = want; return; }       // off the ice: follow the input exactly
            if (!wasOn) { slide = want; }               // just stepped onto the ice
            // A change of more than 3 m/s in one frame, such as a dash, is added to the slide
            // instead of being eased in.
            if (push.magnitude > 3f) { slide += push; } // a sudden push adds to the slide
            // Bend towards what you're doing; faster while speeding up the same way.
            float bend = want.magnitude > slide.magnitude + 0.05f && Vector3.Dot(want, slide) >= 0f
                ? over.traction * 3f : over.traction;
            // With traction 3.2 and dt 0.02, slide closes 0.064 m/s on want per frame. Speeding up
            // in the same direction uses triple that, 0.192.
            slide = Vector3.MoveTowards(slide, want, bend * dt);
            // Only the gap between slide and the player's own velocity is moved here.
            var drift = (slide - want) * dt;
            // Skips moves under 0.0001 m.
            if (drift.sqrMagnitude < 1e-8f) { return; }
            // Slide, with a small push down to stay grounded unless moving up.
            if ((cc.Move(drift + (p.Velocity.y <= 0 ? Vector3.down * 0.03f : Vector3.zero)) & CollisionFlags.Sides) != 0)
            {
                // Keeps 40% of the slide's difference from want.
                slide = Vector3.Lerp(slide, want, 0.6f); // hit a wall: lose most of the slide
            }
            if (slide.magnitude > 3f && (slide - want).magnitude > 2.5f && Time.time > scrapeAt)
            {
                // The puff fires at most once every 0.6 s.
                scrapeAt = Time.time + 0.6f; // scrape puff
                MowerAttacks.Puff(p.transform.position + Vector3.up * 0.1f, 0.35f, new Color(0.85f, 0.95f, 1f), 0.3f);
            }
        }

        private static IceSurface IceUnder(Vector3 feet)
        {
            if (!Physics.Raycast(feet + Vector3.up * 0.3f, Vector3.down, out var h, 0.8f, DungeonAttacks.EnvMask, QueryTriggerInteraction.Ignore)) { return null; }
            var ice = h.collider.GetComponentInParent<IceSurface>();
            return (ice && ice.slippery && ice.isActiveAndEnabled) ? ice : null;
        }
    }
}
