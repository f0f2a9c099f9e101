/*
 * Runs a roulette wheel on a single clock: the level time plus the phase and timeOffset fields.
 * Each Period is split into Bets, Rolling and Zap stages, and the round number picks red or black
 * through a hash. Build creates the wedge meshes, rim, hub and ball once, and Update turns the
 * wheel to match the clock. Update swaps wedge materials only when the stage state or round
 * changes, steers the ball into a pocket of the winning colour, and during Zap hurts the local
 * player standing on that colour. ColourAt uses the same rotation as Update, so its answers match
 * what is drawn.
 */
using AlienGame.Core;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>
    /// Roulette floor: a big kinetic wheel with alternating red/black (+ green zero) wedges, a timed
    /// stage cycle (place your bets -> it's rolling -> ZAP), a ball that whizzes around and lands in
    /// the winning wedge, and a wheel API that answers which colour lies under a world position.
    /// </summary>
    public class RouletteFloor : MonoBehaviour
    {
        public enum Stage
        {
            Bets,
            Rolling,
            Zap
        }

        public float innerRadius = 3f, outerRadius = 12f;

        /// <summary>
        /// Wedge i is green when i is 0, red when i is odd and black otherwise. Update divides by
        /// wedges/2 − 1, so this needs to be at least 4.
        /// </summary>
        [Tooltip("Even number; wedge 0 is the green zero")]
        public int wedges = 16;

        public float spinDegPerSec = 9f;

        [Tooltip("Optional sign that calls the colour")]
        public TextMesh callout;

        public float betSeconds = 3.6f, rollSeconds = 2.4f, zapSeconds = 2f;
        /// <summary>
        /// Applied in hits every 0.25 s; 36 per second gives 9 per hit.
        /// </summary>
        public float damagePerSecond = 36f;
        public float phase;

        [Tooltip("Off = the wheel just sits there, dark (boss arena until phase 3)")]
        public bool running = true;

        public Color red = new Color(0.85f, 0.08f, 0.12f);
        public Color black = new Color(0.08f, 0.07f, 0.1f);
        public Color green = new Color(0.1f, 0.65f, 0.25f);

        Transform wheel, ball;
        Renderer[] wedgeR;
        /// <summary>
        /// Indexed by WedgeColour: 0 green, 1 red, 2 black.
        /// </summary>
        Material[] normal = new Material[3], hot = new Material[3], dim = new Material[3];
        /// <summary>
        /// -1 forces the first repaint; -2 marks the dimmed, not-running display.
        /// </summary>
        int shownRound = -1, shownState = -1;
        float hurtTick;
        bool wasRunning;

        public float Period => betSeconds + rollSeconds + zapSeconds;
        private float Clock => Time.timeSinceLevelLoad + phase + timeOffset;
        /// <summary>
        /// Changed only by StartNow.
        /// </summary>
        private float timeOffset;

        void Awake()
        {
            Build();
        }

        #region Wheel API

        /// <summary>Red (1) or black (2) for a round, picked from a hash of the round number.</summary>
        public static int ColourOfRound(int round)
        {
            // Mixes the round number with wrapping int multiplies, xors and unsigned shifts, then
            // keeps the low bit: 1 gives black (2) and 0 gives red (1). It depends only on the
            // round, so every caller agrees.
            int h = round * 73856093 ^ -1640531527;
            h = (h ^ (int)((uint)h >> 13)) * 1540483477;
            return ((h ^ (int)((uint)h >> 15)) & 1) != 0 ? 2 : 1;
        }

        /// <summary>
        /// With the default Period of 8 (3.6 + 2.4 + 2), t = 17 gives round 2.
        /// </summary>
        public int Round(float t) => Mathf.FloorToInt(t / Period);

        public Stage StageAt(float t)
        {
            // For example, at = 5 is past 3.6 but under 6, so the stage is Rolling.
            float at = Mathf.Repeat(t, Period);
            if (at < betSeconds) return Stage.Bets;
            return at < betSeconds + rollSeconds ? Stage.Rolling : Stage.Zap;
        }

        public Stage CurrentStage => StageAt(Clock);

        public int CurrentColour => ColourOfRound(Round(Clock));

        /// <summary>Wedge colour under a world position, or -1 off the disc, following the wheel's rotation.</summary>
        public int ColourAt(Vector3 world) => ColourAt(world, Clock);

        public int ColourAt(Vector3 world, float t)
        {
            Vector3 local = world - transform.position;
            local.y = 0f;
            float r = local.magnitude;
            // Height is ignored; the gold rim and hub rings lie outside the band and return -1.
            if (r < innerRadius || r > outerRadius) return -1;
            // Measures from +Z toward +X, like Sector, and subtracts the wheel's turn. With 16
            // wedges of 22.5°, a wheel-local angle of 50° is wedge 2, which is black. The 0.6°
            // gaps count as part of a wedge.
            float ang = Mathf.Repeat(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg - t * spinDegPerSec, 360f);
            int wedge = Mathf.FloorToInt(ang / (360f / wedges)) % wedges;
            return WedgeColour(wedge);
        }

        int WedgeColour(int i) => i == 0 ? 0 : (i % 2 == 1 ? 1 : 2);

        /// <summary>Jump the cycle to just before the top of a round's "bets" stage.</summary>
        public void StartNow()
        {
            // Makes the position inside the period equal Period − 0.01. For example, with level
            // time plus phase at 21 and Period 8, the offset is 2.99, giving a clock of 23.99 and
            // a position of 7.99.
            timeOffset = -Mathf.Repeat(Time.timeSinceLevelLoad + phase, Period) + Period - 0.01f;
        }

        #endregion

        #region Build

        void Build()
        {
            wheel = new GameObject("Wheel").transform;
            wheel.SetParent(transform, false);
            wheel.localPosition = Vector3.up * 0.025f;
            var cols = new[] { green, red, black };
            for (int c = 0; c < 3; c++)
            {
                normal[c] = MaterialLibrary.Toon(cols[c], 0f, cols[c] * (c == 2 ? 0.15f : 0.45f));
                dim[c] = MaterialLibrary.Toon(Color.Lerp(cols[c], Color.black, 0.45f), 0f, cols[c] * 0.08f);
                hot[c] = c == 2 // black's "zap" is electric purple - the game's lightning colour
                    ? MaterialLibrary.Toon(new Color(0.4f, 0.18f, 0.75f), 0f, new Color(0.45f, 0.2f, 1f) * 1.6f)
                    : MaterialLibrary.Toon(Color.Lerp(cols[c], Color.white, 0.15f), 0f, cols[c] * 1.8f);
            }
            wedgeR = new Renderer[wedges];
            // Cuts 0.6° from each side of every wedge to leave visible gaps between them.
            float margin = 0.6f, a = 360f / wedges;
            for (int i = 0; i < wedges; i++)
            {
                var w = new GameObject("Wedge" + i);
                w.transform.SetParent(wheel, false);
                // Wedge i spans i·a to (i+1)·a, the same bands that ColourAt finds with floor(ang
                // / a).
                w.AddComponent<MeshFilter>().sharedMesh = Sector(innerRadius, outerRadius, i * a + margin, (i + 1) * a - margin, 6);
                var r = w.AddComponent<MeshRenderer>();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.sharedMaterial = normal[WedgeColour(i)];
                wedgeR[i] = r;
            }
            var rim = new GameObject("RimLine");
            rim.transform.SetParent(wheel, false);
            // A 0.25-wide ring just outside the wedges; the hub ring below mirrors it inside
            // innerRadius and shares its material.
            rim.AddComponent<MeshFilter>().sharedMesh = Sector(outerRadius, outerRadius + 0.25f, 0f, 360f, 64);
            rim.AddComponent<MeshRenderer>().sharedMaterial =
                MaterialLibrary.Toon(new Color(1f, 0.78f, 0.25f), 0f, new Color(1f, 0.7f, 0.2f) * 0.8f);
            var hub = new GameObject("HubLine");
            hub.transform.SetParent(wheel, false);
            hub.AddComponent<MeshFilter>().sharedMesh = Sector(innerRadius - 0.25f, innerRadius, 0f, 360f, 48);
            hub.AddComponent<MeshRenderer>().sharedMaterial = rim.GetComponent<MeshRenderer>().sharedMaterial;

            var b = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // With its collider removed, the ball is visual only.
            MaterialLibrary.SafeDestroy(b.GetComponent<Collider>());
            b.name = "Ball";
            // Parented to the floor rather than the wheel, so Update adds the wheel's rotation to
            // the ball's angle itself.
            b.transform.SetParent(transform, false);
            b.transform.localScale = Vector3.one * 0.7f;
            b.GetComponent<Renderer>().sharedMaterial =
                MaterialLibrary.Toon(Color.white, 0f, new Color(1.6f, 1.6f, 1.7f));
            ball = b.transform;
            ball.gameObject.SetActive(false);
        }

        /// <summary>
        /// Builds a flat ring sector in XZ from seg + 1 inner/outer vertex pairs at angles from a0
        /// to a1, using sin for x and cos for z. Each segment gets two triangles, wound clockwise
        /// as seen from above so that the faces show from above.
        /// </summary>
        static Mesh Sector(float r0, float r1, float a0, float a1, int seg = 6)
        {
            var mesh = new Mesh();
            var v = new Vector3[(seg + 1) * 2];
            var t = new int[seg * 6];
            for (int i = 0; i <= seg; i++)
            {
                float a = Mathf.Lerp(a0, a1, (float)i / seg) * Mathf.Deg2Rad;
                var dir = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                v[i * 2] = dir * r0;
                v[i * 2 + 1] = dir * r1;
                if (i < seg)
                {
                    int q = i * 6, o = i * 2;
                    t[q] = o; t[q + 1] = o + 1; t[q + 2] = o + 3;
                    t[q + 3] = o; t[q + 4] = o + 3; t[q + 5] = o + 2;
                }
            }
            mesh.vertices = v;
            mesh.triangles = t;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        #endregion

        void Update()
        {
            float t = Clock;
            if (!running)
            {
                // Dims only once per stop. Leaving shownState at -2, which no running state
                // matches, forces a full repaint when the wheel runs again.
                if (wasRunning || shownState != -2)
                {
                    for (int i = 0; i < wedges; i++) wedgeR[i].sharedMaterial = dim[WedgeColour(i)];
                    ball.gameObject.SetActive(false);
                    if (callout) callout.text = "";
                    shownState = -2;
                }
                wasRunning = false;
                return;
            }
            wasRunning = true;
            wheel.localRotation = Quaternion.Euler(0, t * spinDegPerSec, 0);
            Stage stage = StageAt(t);
            int round = Round(t);
            int colour = ColourOfRound(round);
            float at = Mathf.Repeat(t, Period);

            // The hot wedges are the round's colour: rolling blinks them, zap keeps them lit.
            bool blink = stage == Stage.Rolling && Mathf.Repeat(at * 5f, 1) < 0.5f;
            // 0 means plain, 1 means a blink-on frame while Rolling, and 2 means Zap. Materials
            // are rewritten only when this value or the round changes, so at 5 Hz this happens
            // about ten times a second rather than every frame.
            int state = stage == Stage.Zap ? 2 : blink ? 1 : 0;
            if (state != shownState || round != shownRound)
            {
                for (int i = 0; i < wedges; i++)
                {
                    int c = WedgeColour(i);
                    // Green is never lit, because the round colour is only ever 1 or 2.
                    wedgeR[i].sharedMaterial = c == colour && state > 0 ? hot[c] : normal[c];
                }
                shownState = state;
                shownRound = round;
                if (callout)
                {
                    callout.text = stage == Stage.Bets ? "PLACE YOUR BETS"
                        : stage == Stage.Rolling ? (colour == 1 ? "RED  WINS..." : "BLACK  WINS...")
                        : (colour == 1 ? "ZAP  RED!" : "ZAP  BLACK!");
                    callout.color = stage == Stage.Bets ? new Color(1f, 0.85f, 0.35f)
                        : colour == 1 ? new Color(1f, 0.25f, 0.25f) : new Color(0.7f, 0.5f, 1f);
                }

                // Plays once per round, on entering Zap, because the state becomes 2 only then.
                if (stage == Stage.Zap) AlienGame.Audio.AudioManager.PlayLocal("zap", transform.position + Vector3.up, 0.8f, 40f);
            }

            // ball: whizzes during the roll, parked on the winner otherwise
            if (stage == Stage.Bets)
            {
                ball.gameObject.SetActive(false);
            }
            else
            {
                ball.gameObject.SetActive(true);
                float wedgeAngle = 360f / wedges;
                // Land on a wedge of the round's winning colour; wedge 0 is the green zero,
                // wedges 1/2 form the first red/black pair.
                int pairs = wedges / 2 - 1;
                // Chooses pair round % pairs, then adds 1 for red or 2 for black and half a wedge
                // to centre it. With 16 wedges, pairs is 7; round 10 black gives wedge 8, at
                // 191.25°.
                float pocket = (Mathf.RoundToInt(round % pairs) * 2 + (colour == 1 ? 1 : 2)) * wedgeAngle + wedgeAngle * 0.5f;
                if (stage == Stage.Rolling)
                {
                    float p = (at - betSeconds) / rollSeconds;
                    // The ball starts 900° behind the pocket and closes in along (1−p)², landing
                    // exactly on the pocket at p = 1. Meanwhile the radius shrinks by p² from just
                    // outside the rim to the middle of the wedges.
                    float bang = pocket + t * spinDegPerSec - (1 - p) * (1 - p) * 900f;
                    float r = Mathf.Lerp(outerRadius + 0.2f, (innerRadius + outerRadius) * 0.5f, p * p);
                    float rad = bang * Mathf.Deg2Rad;
                    ball.localPosition = new Vector3(Mathf.Sin(rad) * r, 0.4f, Mathf.Cos(rad) * r);
                }
                else
                {
                    // During Zap the ball stays in its pocket and turns with the wheel.
                    float rad = (pocket + t * spinDegPerSec) * Mathf.Deg2Rad;
                    float r = (innerRadius + outerRadius) * 0.5f;
                    ball.localPosition = new Vector3(Mathf.Sin(rad) * r, 0.4f, Mathf.Cos(rad) * r);
                }
            }

            if (stage != Stage.Zap) return;
            var p0 = PlayerController.Instance;
            if (!p0) return;
            Vector3 pp = p0.transform.position;
            // A player more than 0.9 above the floor, for example while jumping, isn't hit.
            if (pp.y - transform.position.y > 0.9f) return;
            if (ColourAt(pp, t) != colour) return; // off the winning colour is safe

            // The timer is only counted down while the player stands on the winning colour in Zap.
            hurtTick -= Time.deltaTime;
            if (hurtTick > 0f) return;
            hurtTick = 0.25f;
            DungeonAttacks.Hurt(damagePerSecond * 0.25f, colour == 1 ? "RED WINS - ZAP!" : "BLACK WINS - ZAP!");
        }
    }
}
