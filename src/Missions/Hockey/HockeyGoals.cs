/*
 * Runs three hockey-mission behaviours, each of which polls state every frame. PuckGoalObjective
 * tests the puck's position against a box in the goal transform's local space and plays the horn
 * and lamp locally on each entry. On the server it also counts goals, raises the goalie's Level,
 * and re-spots the puck after a goal or when the puck stays out of the rink or lies idle.
 * ShrinkObjective completes on the server once any listed NPC reports being shrunk. ZamboniDriver
 * lets whoever stands on its deck steer it by facing; only the server moves it, while every peer
 * animates the beacon and engine from observed motion and carries the local player along in
 * LateUpdate.
 */
using System.Collections.Generic;
using UnityEngine;
using AlienGame.Audio;
using AlienGame.AI;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Stealth;

namespace AlienGame.Missions.Hockey
{
    /// <summary>Score a given number of goals into the net. A puck carried into the net is no goal. Every goal fires
    /// the goal horn and lamp and makes the goalie robot angrier; the last one completes the objective.</summary>
    public class PuckGoalObjective : Objective
    {
        public Rigidbody puck;
        public Transform puckSpot;
        [Tooltip("Inside of the net: a box of halfExtents in this transform's local space")]
        public Transform goalZone;
        /// <summary>
        /// The whole box is twice these sizes, e.g. 2.5 x 1.5 x 1 in goalZone local units, which
        /// InverseTransformPoint also scales by goalZone's scale. The bounds are strict, so a point
        /// exactly on a face counts as outside.
        /// </summary>
        public Vector3 halfExtents = new Vector3(1.25f, 0.75f, 0.5f);
        public GoalieBot bot;
        public int required = 3;
        [Tooltip("Rink area (x/z half extents around the world origin) the puck must stay in")]
        public Vector2 rinkHalf = new Vector2(20.5f, 10.5f);
        public Light goalLight;
        public Renderer goalLamp;

        public int Goals { get; private set; }
        /// <summary>
        /// Lets Celebrate and the carried check run once per entry instead of every frame the puck
        /// stays in the net.
        /// </summary>
        private bool wasInside;
        /// <summary>
        /// Latched on each entry and also set by Respot while the puck is held; the server uses it
        /// to choose between counting a goal and the "No goal" toast.
        /// </summary>
        private bool enteredCarried;
        private float outsideTimer;
        private float lampTimer;
        private float idleTimer;
        private Material lampOff, lampOn;
        /// <summary>
        /// -1 means no re-spot is pending; while it is positive the server skips scoring and the
        /// rink checks.
        /// </summary>
        private float respawnAt = -1f;

        public override string DisplayText
        {
            // Shows, for example, "description (1/3)" until the objective completes.
            get { return Completed ? description : string.Format("{0} ({1}/{2})", description, Goals, required); }
        }

        private void Start()
        {
            if (goalLamp)
            {
                lampOff = goalLamp.sharedMaterial;
                // Swapping sharedMaterial between the original and this copy changes only this
                // renderer, and no new instance is made on each goal.
                lampOn = new Material(lampOff);
                lampOn.SetColor("_EmissionColor", new Color(4f, 0.3f, 0.2f));
            }
            if (goalLight) goalLight.enabled = false;
        }

        /// <summary>
        /// A puck with gravity switched off is treated as held.
        /// </summary>
        private bool Carried
        {
            get { return puck && !puck.useGravity; }
        }

        private bool InGoal()
        {
            if (!puck || !goalZone) return false;
            // Gives the puck position in goalZone's frame, accounting for the goal's position,
            // rotation and scale.
            Vector3 l = goalZone.InverseTransformPoint(puck.position);
            return Mathf.Abs(l.x) < halfExtents.x && Mathf.Abs(l.y) < halfExtents.y && Mathf.Abs(l.z) < halfExtents.z;
        }

        private void Update()
        {
            if (!puck) return;
            float dt = Time.deltaTime;
            bool inside = InGoal();

            // Runs on every peer, so the horn and lamp do not wait for the server.
            if (inside && !wasInside)
            {
                // A puck carried into the net is no goal; remote clients celebrate every entry.
                enteredCarried = Carried;
                if (!enteredCarried || Net.Net.IsRemoteClient) Celebrate();
            }
            wasInside = inside;

            // Goal lamp: strobes until the timer runs out.
            if (lampTimer > 0f)
            {
                lampTimer -= dt;
                // Intensity swings between 3 and 9 at about 2.9 Hz (18 rad/s).
                if (goalLight) goalLight.intensity = 6f + Mathf.Sin(Time.time * 18f) * 3f;
                if (lampTimer <= 0f)
                {
                    if (goalLight) goalLight.enabled = false;
                    if (goalLamp && lampOff) goalLamp.sharedMaterial = lampOff;
                }
            }

            // Everything below is server authority: goal counting, toasts, completion and
            // re-spotting.
            if (!Net.Net.IsServer) return;
            // Returning here keeps a puck that is still lying in the net from being counted again
            // each frame before it is moved.
            if (respawnAt > 0f)
            {
                if (Time.time >= respawnAt) Respot();
                return;
            }

            // A held puck inside the net waits here until it is released. If it was carried in,
            // releasing it gives "No goal" and a re-spot.
            if (inside && !Carried)
            {
                if (enteredCarried)
                    Toasts.All("No goal! You can't carry it in - grab the puck and right-click to SHOOT.");
                else if (!Completed)
                {
                    Goals++;
                    // Goalie anger follows the count, e.g. a second goal sets Level to 2.
                    if (bot) bot.Level = Goals;
                    if (Goals >= required)
                    {
                        Toasts.All(string.Format("GOAL!!! {0}/{1} - HAT TRICK! The robot's circuits are fried.", Goals, required));
                        Complete();
                    }
                    else Toasts.All(string.Format("GOAL!!! {0}/{1} - the robot gets angrier...", Goals, required));
                }
                // Both a goal and a disallowed entry re-spot the puck 1.6 seconds later.
                respawnAt = Time.time + 1.6f;
                return;
            }

            Vector3 p = puck.position;
            bool outside = Mathf.Abs(p.x) > rinkHalf.x || Mathf.Abs(p.z) > rinkHalf.y || p.y < -1f || p.y > 14f;
            // The timer resets whenever the puck is back in bounds or held, so it needs 2.5
            // seconds in a row out of bounds.
            outsideTimer = outside && !Carried ? outsideTimer + dt : 0f;
            if (outsideTimer > 2.5f) Respot();
            // Idle means loose, slower than about 0.22 units/s (square below 0.05), and more than
            // 9 units from the spot, for 10 seconds in a row; it never accumulates without a
            // puckSpot.
            idleTimer = !Carried && puck.linearVelocity.sqrMagnitude < 0.05f && puckSpot && (p - puckSpot.position).magnitude > 9f
                ? idleTimer + dt : 0f;
            if (idleTimer > 10f)
            {
                idleTimer = 0f;
                Respot();   // a puck left lying far from the spot gets put back
            }
        }

        private void Celebrate()
        {
            Vector3 fx = goalZone ? goalZone.position : puck.position;
            HockeySynth.PlayAt(HockeySynth.GoalHorn(), fx + Vector3.up * 3f, 0.9f, 90f);
            // The lamp strobes for 2.4 seconds; a new entry during that time restarts the strobe.
            lampTimer = 2.4f;
            if (goalLight) goalLight.enabled = true;
            if (goalLamp && lampOn) goalLamp.sharedMaterial = lampOn;
        }

        public void Respot()
        {
            // Pending state is cleared even when the puck ends up not being moved.
            respawnAt = -1f;
            outsideTimer = 0f;
            // Marks a held puck so that releasing it while it is already in the net, with no new
            // entry edge, is not scored.
            if (Carried) enteredCarried = true;
            if (!puck || !puckSpot || !puck.useGravity) return;
            puck.linearVelocity = Vector3.zero;
            puck.angularVelocity = Vector3.zero;
            // Both the Rigidbody and its Transform are set, so the transform reads the new
            // position in this frame too.
            puck.position = puckSpot.position;
            puck.transform.position = puckSpot.position;
            puck.rotation = Quaternion.identity;
        }
    }

    /// <summary>Completes as soon as any of the target NPCs has been shrunk.</summary>
    public class ShrinkObjective : Objective
    {
        public List<NPCBrain> targets = new List<NPCBrain>();
        public string toast = "Shrunk! He's going to need a much smaller net.";

        private void Update()
        {
            // Server-only; once Complete has run, Completed stops further checks.
            if (Completed || !Net.Net.IsServer) return;
            foreach (NPCBrain npc in targets)
            {
                if (npc && npc.IsShrunk)
                {
                    Toasts.All(toast);
                    npc.Say("Hey! Why is everything so BIG?!", 3f);
                    Complete();
                    // Only the first shrunk target in list order speaks and triggers completion.
                    return;
                }
            }
        }
    }

    /// <summary>The Zamboni. Hop onto the deck and it drives toward wherever the rider looks, until they step off.
    /// It stays inside the rounded rink and makes noise while moving.</summary>
    public class ZamboniDriver : MonoBehaviour, IInteractable
    {
        [Header("Deck (local space)")]
        public Vector3 seatLocal = new Vector3(-0.2f, 1.03f, 0.9f);
        /// <summary>
        /// Holds the minimum (x) and maximum (y) of the deck's local x range.
        /// </summary>
        public Vector2 deckHalfX = new Vector2(-0.95f, 0.95f);
        public Vector2 deckZ = new Vector2(0.05f, 1.7f);
        /// <summary>
        /// A rider's feet count as on deck from 0.35 below to 0.9 above this height, i.e. local y
        /// between 0.68 and 1.93 with the defaults.
        /// </summary>
        public float deckTop = 1.03f;
        [Header("Driving")]
        public float maxSpeed = 3.6f;
        public float turnRate = 80f;
        public Vector2 rinkHalf = new Vector2(20f, 10f);
        /// <summary>
        /// Radius of the rounded corners in InsideRink; the rink is a rounded rectangle of half
        /// sizes rinkHalf around the world origin.
        /// </summary>
        public float rinkCorner = 4f;
        public float bodyHalfLength = 1.75f;
        public float bodyHalfWidth = 0.85f;
        public float noiseRadius = 8f;
        [Header("FX")]
        public Transform beacon;
        public Light beaconLight;

        public bool Driving { get; private set; }
        public float Speed { get { return speed; } }

        private float speed, noiseTimer;
        /// <summary>
        /// Pose at the end of the previous LateUpdate; it gives the rider's deck-relative position
        /// before this frame's move.
        /// </summary>
        private Vector3 lastPos;
        private Quaternion lastRot;
        private AudioSource engine;
        private bool hintShown;
        /// <summary>
        /// Speed is measured from displacement so clients, where speed is never driven, still
        /// animate.
        /// </summary>
        private Vector3 prevFramePos;

        private void Start()
        {
            lastPos = prevFramePos = transform.position;
            lastRot = transform.rotation;
            engine = AudioManager.CreateLoop("mower_loop", transform, 0.55f, true);
        }

        // ---- riding ----

        public string GetPrompt(PlayerInteractor who)
        {
            return LocalOnDeck() ? null : "Hijack the Zamboni (hop on)";
        }

        public bool CanInteract(PlayerInteractor who)
        {
            return !LocalOnDeck();
        }

        /// <summary>
        /// Only teleports the local player onto the seat; driving starts because the server's
        /// FindDriver then finds them on the deck, so no flag is set here.
        /// </summary>
        public void Interact(PlayerInteractor who)
        {
            PlayerController pc = PlayerController.Instance;
            if (!pc) return;
            // Steering is whichever way YOU look (head yaw drives us).
            pc.Teleport(transform.TransformPoint(seatLocal) + Vector3.up * 0.05f, transform.eulerAngles.y);
            AudioManager.PlayLocal("power_on", transform.position, 0.7f, 30f);
            if (!hintShown)
            {
                hintShown = true;
                UI.PlayerHUD.Instance?.ShowToast("You're driving! LOOK where you want to go. Walk off the deck to hop out.");
            }
        }

        private bool OnDeck(Vector3 worldFeet)
        {
            Vector3 l = transform.InverseTransformPoint(worldFeet);
            return l.x > deckHalfX.x && l.x < deckHalfX.y && l.z > deckZ.x && l.z < deckZ.y
                && l.y > deckTop - 0.35f && l.y < deckTop + 0.9f;
        }

        private bool LocalOnDeck()
        {
            PlayerController pc = PlayerController.Instance;
            return pc && OnDeck(pc.transform.position);
        }

        private Transform FindDriver()   // server-side: anyone on board counts
        {
            // Remote players are checked before the local player, and the first one found on the
            // deck steers.
            foreach (NetPlayer n in Net.Net.Players)
                if (n && OnDeck(n.transform.position)) return n.transform;
            PlayerController pc = PlayerController.Instance;
            return pc && OnDeck(pc.transform.position) ? pc.transform : null;
        }

        // ---- physics ----

        private void Update()
        {
            float dt = Time.deltaTime;
            // For example, 0.06 units moved in 0.02 s gives 3 units/s; the Max call keeps a zero
            // dt from dividing by zero.
            float frameSpeed = (transform.position - prevFramePos).magnitude / Mathf.Max(dt, 0.0001f);
            prevFramePos = transform.position;

            // Driving is assigned only in the server branch, so clients rely on the measured
            // speed.
            bool moving = frameSpeed > 0.3f || Driving;
            if (beacon) beacon.Rotate(0f, (moving ? 540f : 60f) * dt, 0f);
            if (beaconLight) beaconLight.enabled = moving;
            if (engine && engine.clip)
            {
                if (moving && !engine.isPlaying) engine.Play();
                else if (!moving && engine.isPlaying) engine.Stop();
                // Pitch runs from 0.7 at rest to 1.2 at maxSpeed or above.
                engine.pitch = 0.7f + Mathf.Clamp01(frameSpeed / maxSpeed) * 0.5f;
            }

            if (!Net.Net.IsServer) return;   // only the server drives

            Transform driver = FindDriver();
            Driving = driver;
            float target = 0f;
            if (driver)
            {
                float wantYaw = driver.eulerAngles.y;
                float turretYaw = transform.eulerAngles.y;
                // Shortest signed turn in degrees, between -180 and 180.
                float diff = Mathf.DeltaAngle(turretYaw, wantYaw);
                // Turning is capped at turnRate degrees per second, e.g. 80 x 0.02 = 1.6 degrees
                // in a 50 fps frame.
                float swivel = Mathf.Clamp(diff, -turnRate * dt, turnRate * dt);
                // Slow down while turning hard
                target = maxSpeed * Mathf.Lerp(0.3f, 1f, Mathf.Clamp01(1f - Mathf.Abs(diff) / 110f));
                // Keeps only yaw, dropping any pitch or roll.
                transform.rotation = Quaternion.Euler(0f, turretYaw + swivel, 0f);
                // Runs after rotating, because a turned body can put a corner outside the rink.
                KeepInside();
            }

            // Accelerates at 2.5 and brakes at 5 units/s². With no driver the target is 0, so from
            // 3.6 it coasts to a stop in 0.72 s.
            speed = Mathf.MoveTowards(speed, target, (target > speed ? 2.5f : 5f) * dt);
            if (speed > 0.01f)
            {
                Vector3 step = transform.forward * speed * dt;
                // Tries the full step first, then its x part alone, then its z part, and stops
                // dead only if none of them fits.
                if (Fits(transform.position + step, transform.rotation))
                    transform.position += step;
                else if (Fits(transform.position + new Vector3(step.x, 0f, 0f), transform.rotation))  // slide along a wall
                    transform.position += new Vector3(step.x, 0f, 0f);
                else if (Fits(transform.position + new Vector3(0f, 0f, step.z), transform.rotation))
                    transform.position += new Vector3(0f, 0f, step.z);
                else speed = 0f;

                // Noise is emitted only while moving. Since noiseTimer starts at 0, the first
                // emission comes at once, then one every 2 s.
                noiseTimer -= dt;
                if (noiseTimer <= 0f)
                {
                    noiseTimer = 2f;
                    NoiseSystem.Emit(transform.position, noiseRadius, NoiseKind.Impact, gameObject);
                }
            }
        }

        private void LateUpdate()
        {
            // Nudge the driver along with the deck so the character controller doesn't get spat out when we move.
            PlayerController pc = PlayerController.Instance;
            // Runs on every peer for the local player, and only when the Zamboni moved or turned
            // since the last LateUpdate.
            if (pc && (transform.position != lastPos || transform.rotation != lastRot))
            {
                Vector3 playerPos = pc.transform.position;
                // Expresses the player's offset in the previous deck frame, using rotation only
                // with no scale. The test that follows is OnDeck's test applied to the old pose.
                Vector3 local = Quaternion.Inverse(lastRot) * (playerPos - lastPos);
                if (local.x > deckHalfX.x && local.x < deckHalfX.y && local.z > deckZ.x && local.z < deckZ.y
                    && local.y > deckTop - 0.35f && local.y < deckTop + 0.9f
                    && pc.TryGetComponent(out CharacterController cc) && cc.enabled)
                {
                    Vector3 want = transform.position + transform.rotation * local;
                    // Moving through the CharacterController keeps its collision handling instead
                    // of overwriting its position.
                    cc.Move(want - playerPos);
                }
            }
            lastPos = transform.position;
            lastRot = transform.rotation;
        }

        private bool InsideRink(Vector3 p)
        {
            float ax = Mathf.Abs(p.x), az = Mathf.Abs(p.z);
            if (ax > rinkHalf.x || az > rinkHalf.y) return false;
            float cr = rinkHalf.x - rinkCorner, cz = rinkHalf.y - rinkCorner;
            // Past both inner lines, a point must lie within rinkCorner of the corner circle's
            // centre. With (20,10) and 4, the centre is (16,6), and point (19,9) is 4.24 away, so
            // it is outside.
            if (ax > cr && az > cz) return new Vector2(ax - cr, az - cz).magnitude <= rinkCorner;
            return true;
        }

        private bool Fits(Vector3 c, Quaternion r)
        {
            // Tests the footprint's four corners at ±1.75 along and ±0.85 across, on the XZ plane
            // only.
            Vector3 f = r * Vector3.forward * bodyHalfLength, s = r * Vector3.right * bodyHalfWidth;
            return InsideRink(c + f + s) && InsideRink(c + f - s) && InsideRink(c - f + s) && InsideRink(c - f - s);
        }

        private void KeepInside()   // pull it toward the center until the body fits the rink
        {
            // At most 30 pushes of 0.05, so 1.5 units in total; the body can still be outside
            // afterwards.
            for (int i = 0; i < 30 && !Fits(transform.position, transform.rotation); i++)
            {
                Vector3 push = -transform.position;
                push.y = 0f;
                transform.position += push.normalized * 0.05f;
            }
        }

        /// <summary>
        /// A point 0.2 behind the rear edge of the body, in world space.
        /// </summary>
        public Vector3 TrailPoint { get { return transform.TransformPoint(new Vector3(0f, 0f, -bodyHalfLength - 0.2f)); } }
    }
}
