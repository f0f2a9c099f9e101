/*
 * A rideable vehicle: whoever stands inside the deck box is the driver. On the server the body
 * turns toward the driver's look direction, moves forward at a speed eased toward a target and
 * keeps all four corners inside a rink with rounded corners. On every machine the beacon and
 * engine loop follow the Zamboni's measured motion, and LateUpdate carries the local player by how
 * far the Zamboni moved and turned since the last frame. Interacting teleports the local player
 * onto the seat, which starts the drive. TrailPoint gives the spot behind the body where the ice
 * trail is drawn.
 */
using UnityEngine;
using AlienGame.Player;
using AlienGame.Audio;
using AlienGame.Stealth;
using AlienGame.UI;
using AlienGame.Net;

namespace AlienGame.Missions.Hockey
{
    /// <summary>Rideable Zamboni. Hop onto its deck and steer by looking where you want to go; the server drives it,
    /// and a player standing on the deck is carried along.</summary>
    public class ZamboniDriver : MonoBehaviour, IInteractable
    {
        [Header("Deck (local space)")]
        public Vector3 seatLocal = new Vector3(-0.2f, 1.03f, 0.9f);
        public Vector2 deckHalfX = new Vector2(-0.95f, 0.95f);
        public Vector2 deckZ = new Vector2(0.05f, 1.7f);
        public float deckTop = 1.03f;

        [Header("Driving")]
        public float maxSpeed = 3.6f;
        public float turnRate = 80f;
        public Vector2 rinkHalf = new Vector2(20f, 10f);
        public float rinkCorner = 4f;
        public float bodyHalfLength = 1.75f;
        public float bodyHalfWidth = 0.85f;
        public float noiseRadius = 8f;

        [Header("FX")]
        public Transform beacon;
        public Light beaconLight;

        public bool Driving { get; private set; }
        public float Speed => speed;
        private float speed;
        private float noiseTimer;
        private Vector3 lastPos;
        private Quaternion lastRot;
        private AudioSource engine;
        private bool hintShown;

        private void Start()
        {
            // Starting prevFramePos here makes the first frame's measured speed zero.
            lastPos = prevFramePos = transform.position; lastRot = transform.rotation;
            engine = AudioManager.CreateLoop("mower_loop", transform, 0.55f, true);
        }

        private Vector3 prevFramePos;

        public string GetPrompt(PlayerInteractor who)
        {
            // The prompt and the interaction are both withheld while the local player already
            // stands on the deck.
            if (LocalOnDeck()) return null;
            return "Hijack the Zamboni (hop on)";
        }

        public bool CanInteract(PlayerInteractor who) => !LocalOnDeck();

        public void Interact(PlayerInteractor who)
        {
            var pc = PlayerController.Instance;
            if (!pc) return;
            // The player arrives facing the Zamboni's heading, so the looking-based steering
            // starts out straight.
            pc.Teleport(transform.TransformPoint(seatLocal) + Vector3.up * 0.05f, transform.eulerAngles.y);
            AudioManager.PlayLocal("power_on", transform.position, 0.7f, 30f);
            if (!hintShown) { hintShown = true; PlayerHUD.Instance?.ShowToast("You're driving! LOOK where you want to go. Walk off the deck to hop out."); }
        }

        private bool OnDeck(Vector3 worldFeet)
        {
            Vector3 l = transform.InverseTransformPoint(worldFeet);
            // Feet count from 0.35 below to 0.9 above deckTop. With the default 1.03, a local
            // height of 0.7 is on the deck and 0.6 is not.
            return l.x > deckHalfX.x && l.x < deckHalfX.y && l.z > deckZ.x && l.z < deckZ.y && l.y > deckTop - 0.35f && l.y < deckTop + 0.9f;
        }

        private bool LocalOnDeck() => PlayerController.Instance && OnDeck(PlayerController.Instance.transform.position);

        private Transform FindDriver()
        {
            // Networked players are checked before the local one, and the first one found on the
            // deck drives; anyone else on the deck only rides.
            foreach (var np in Net.Net.Players) if (np && OnDeck(np.transform.position)) return np.transform;
            var pc = PlayerController.Instance;
            if (pc && OnDeck(pc.transform.position)) return pc.transform;
            return null;
        }

        // ---------------------------------------------------------------- drive (server)

        private void Update()
        {
            float dt = Time.deltaTime;
            // Speed is measured from the actual distance moved, so clients drive the beacon and
            // engine from the replicated motion. The Max call guards against a zero frame time.
            float realSpeed = (transform.position - prevFramePos).magnitude / Mathf.Max(dt, 0.0001f);
            prevFramePos = transform.position;
            bool moving = realSpeed > 0.3f || Driving;
            if (beacon) beacon.Rotate(0f, (moving ? 540f : 60f) * dt, 0f, Space.Self);
            if (beaconLight) beaconLight.enabled = moving;
            if (engine && engine.clip)
            {
                if (moving && !engine.isPlaying) engine.Play(); else if (!moving && engine.isPlaying) engine.Stop();
                // Pitch runs from 0.7 at rest to 1.2 at maxSpeed or faster.
                engine.pitch = 0.7f + Mathf.Clamp01(realSpeed / maxSpeed) * 0.5f;
            }

            if (!Net.Net.IsServer) return;                    // the server drives the machine

            Transform drv = FindDriver();
            Driving = drv != null;
            float targetSpeed = 0f;
            if (drv)
            {
                // steer the machine's body toward where the driver is looking (no strafe = real driving feel, lane = aim)
                float want = drv.eulerAngles.y, mine = transform.eulerAngles.y;
                float diff = Mathf.DeltaAngle(mine, want);
                // The turn per frame is capped at turnRate × dt; at 80 degrees per second and 60
                // frames per second, that is about 1.33 degrees.
                float turn = Mathf.Clamp(diff, -turnRate * dt, turnRate * dt);
                // Speed depends on how far the body faces away from the look direction. At 0
                // degrees off it is full maxSpeed; at 55 degrees it is 65%, about 2.34; at 110
                // degrees or more it is 30%.
                targetSpeed = maxSpeed * Mathf.Lerp(0.3f, 1f, Mathf.Clamp01(1f - Mathf.Abs(diff) / 110f));
                transform.rotation = Quaternion.Euler(0f, mine + turn, 0f);
                KeepInside();
            }
            // accelerate / brake toward the target speed
            speed = Mathf.MoveTowards(speed, targetSpeed, (targetSpeed > speed ? 2.5f : 5f) * dt);
            if (speed > 0.01f)
            {
                Vector3 step = transform.forward * speed * dt;
                // If the full step would leave the rink, an x-only and then a z-only step let the
                // Zamboni slide along the boards; if neither fits, it stops dead.
                if (Fits(transform.position + step, transform.rotation)) transform.position += step;
                else if (Fits(transform.position + new Vector3(step.x, 0f, 0f), transform.rotation)) transform.position += new Vector3(step.x, 0f, 0f);
                else if (Fits(transform.position + new Vector3(0f, 0f, step.z), transform.rotation)) transform.position += new Vector3(0f, 0f, step.z);
                else speed = 0f;
                noiseTimer -= dt;
                // While moving, the Zamboni emits an impact noise of noiseRadius every 2 seconds.
                if (noiseTimer <= 0f) { noiseTimer = 2f; NoiseSystem.Emit(transform.position, noiseRadius, NoiseKind.Impact, gameObject, false); }
            }
        }

        // ---------------------------------------------------------------- passengers

        /// <summary>Delta-ride: a player standing on the deck rides whatever the (possibly remote-driven) machine does this frame.</summary>
        private void LateUpdate()
        {
            var pc = PlayerController.Instance;
            if (pc && (transform.position != lastPos || transform.rotation != lastRot))
            {
                Vector3 world = pc.transform.position;
                // The player's offset is taken against last frame's position and rotation, which
                // tests where the deck was before the move. The player is then placed at that
                // offset under the current pose. Moving through the CharacterController keeps
                // collisions in effect.
                Vector3 local = Quaternion.Inverse(lastRot) * (world - lastPos);
                if (local.x > deckHalfX.x && local.x < deckHalfX.y && local.z > deckZ.x && local.z < deckZ.y && local.y > deckTop - 0.35f && local.y < deckTop + 0.9f)
                {
                    Vector3 target = transform.position + transform.rotation * local;
                    var cc = pc.GetComponent<CharacterController>();
                    if (cc && cc.enabled) cc.Move(target - world);
                }
            }
            // The last position and rotation are stored every frame, with or without a rider, so
            // the next comparison covers a single frame.
            lastPos = transform.position; lastRot = transform.rotation;
        }

        private bool InsideRink(Vector3 p)
        {
            float ax = Mathf.Abs(p.x), az = Mathf.Abs(p.z);
            if (ax > rinkHalf.x || az > rinkHalf.y) return false;
            float cx = rinkHalf.x - rinkCorner, cz = rinkHalf.y - rinkCorner;
            // In a corner zone the point must lie within rinkCorner of the corner's centre. With
            // the defaults the centre is at (16, 6), so the point (19.5, 9.5) is 4.95 away, more
            // than 4, and is outside.
            if (ax > cx && az > cz) return (new Vector2(ax - cx, az - cz)).magnitude <= rinkCorner;
            return true;
        }

        private bool Fits(Vector3 c, Quaternion r)
        {
            Vector3 f = r * Vector3.forward * bodyHalfLength, s = r * Vector3.right * bodyHalfWidth;
            // All four corners of the body footprint must be inside the rink.
            return InsideRink(c + f + s) && InsideRink(c + f - s) && InsideRink(c - f + s) && InsideRink(c - f - s);
        }

        private void KeepInside()
        {
            // This makes at most 30 nudges of 0.05 toward the world origin, 1.5 units in all, then
            // stops even if the body still does not fit.
            for (int i = 0; i < 30 && !Fits(transform.position, transform.rotation); i++)
            {
                Vector3 inward = (-transform.position); inward.y = 0f;
                transform.position += inward.normalized * 0.05f;
            }
        }

        /// <summary>
        /// The trail point is at the body's ground level, 0.2 behind its rear edge.
        /// </summary>
        public Vector3 TrailPoint => transform.TransformPoint(new Vector3(0f, 0f, -bodyHalfLength - 0.2f));
    }
}
