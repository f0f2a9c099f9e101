/*
 * Drives the Caves Leviathan arena's moving parts, all from Unity frame updates: a timed water
 * current with an intake fan, sabotage pumps gated by the boss, a flooding water volume that
 * carries floating props, level-wide darkness that lanterns push back, and lanterns lit through
 * networked interaction. PulseCurrent and NutrientPod-style timing read Time.timeSinceLevelLoad,
 * so every peer computes the same phase without messages. TankPump and GlowLantern split a local
 * Interact call from an InteractServer entry that rechecks the gate. CavernDarkness counts
 * GlowLantern.Done to decide how dark the area gets, and TideWater resizes its WaterVolume each
 * time the surface moves.
 */
using AlienGame.Audio;
using AlienGame.Boss.Mower;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    // Caves Leviathan arena: the surge. A current that pulses, onSeconds on and
    // offSeconds off, with a warning stretch before each surge. Throwing the breaker
    // stops it for good and winds the intake fan down.
    // Deterministic off the level clock, so everyone agrees on the phase.
    public class PulseCurrent : MonoBehaviour
    {
        public WaterVolume water;
        [Tooltip("Current while surging, m/s")]
        public Vector3 push = new Vector3(4.0f, 0.0f, 0.0f);
        public float onSeconds = 4.0f;
        public float offSeconds = 3.5f;
        public float warnSeconds = 1.3f;
        /// <summary>
        /// Seconds added to the level clock before wrapping, so several currents can run out of
        /// step.
        /// </summary>
        public float phase;
        public DungeonLever breaker;
        public GameObject[] activeVisuals;
        public GameObject[] warnVisuals;
        public GameObject[] offWhenStopped;
        [Tooltip("Spins fast while surging (the intake fan)")]
        public Transform fan;
        private float fanSpeed;

        /// <summary>
        /// A missing breaker means the current never stops.
        /// </summary>
        public bool Stopped => breaker && breaker.Done;
        public enum State { Off, Warning, On }

        public State Current
        {
            get
            {
                if (Stopped) return State.Off;
                // Worked cycle with the defaults: on 4, off 3.5, warn 1.3 gives a 7.5 s cycle; t
                // below 4 is On, t above 6.2 is Warning, and 4 to 6.2 is Off.
                var cycle = onSeconds + offSeconds;
                float t = Mathf.Repeat(Time.timeSinceLevelLoad + phase, cycle);
                if (t < onSeconds) return State.On;
                // The warning is carved out of the tail of the off stretch, so warnSeconds larger
                // than offSeconds would eat into nothing beyond it and On still wins first.
                if (t > cycle - warnSeconds) return State.Warning;
                return State.Off;
            }
        }

        private void Update()
        {
            var s = Current;
            // The current is only pushed while On; Warning and Off both leave the water still.
            if (water) water.current = s == State.On ? push : Vector3.zero;
            // SetActive is only called when the state differs, so unchanged objects are not
            // toggled every frame.
            if (activeVisuals != null) foreach (var g in activeVisuals)
                if (g && g.activeSelf != (s == State.On)) g.SetActive(s == State.On);
            if (warnVisuals != null) foreach (var g in warnVisuals)
                if (g && g.activeSelf != (s == State.Warning)) g.SetActive(s == State.Warning);
            // Once stopped, these are switched off each frame; nothing here turns them back on.
            if (Stopped && offWhenStopped != null) foreach (var g in offWhenStopped)
                if (g && g.activeSelf) g.SetActive(false);

            if (fan)
            {
                // Target speeds in degrees per second: 900 surging, 160 idling, 0 once the breaker
                // is thrown.
                float want = Stopped ? 0.0f : (s == State.On ? 900.0f : 160.0f);
                // Speed ramps at 600 per second, so idle to full surge (160 to 900) takes about
                // 1.2 s and full to stopped about 1.5 s.
                fanSpeed = Mathf.MoveTowards(fanSpeed, want, Time.deltaTime * 600.0f);
                fan.Rotate(0.0f, 0.0f, fanSpeed * Time.deltaTime, Space.Self);
            }
        }
    }

    // Caves Leviathan arena: the pumps dumping the lake into the cave. A pump can only
    // be sabotaged while the boss accepts it; the lamp shows broken, vulnerable (boss
    // up) or locked.
    public class TankPump : MonoBehaviour, IInteractable, Net.IServerInteractable
    {
        public int index;
        public LeviathanBoss boss;            // set by the boss at build; null = plain prop
        public Transform wheel;
        public Renderer lamp;
        [Tooltip("Sparks / bubbles shown while it's broken")]
        public GameObject brokenFx;
        public GameObject marker;              // beacon shown while the boss is up

        /// <summary>
        /// Set only through SetBroken, which the boss calls.
        /// </summary>
        public bool Broken { get; private set; }
        private float spin;

        // ---- IInteractable / IServerInteractable ----

        public string GetPrompt(PlayerInteractor who)
        {
            if (Broken) return null;
            return CanSabotage ? "Sabotage the pump valve" : "The pump is locked (wait...)";
        }

        public bool CanInteract(PlayerInteractor who) => CanSabotage;

        /// <summary>
        /// Needs a boss that is active, alive and currently accepting sabotage; a pump with no boss
        /// is never interactable.
        /// </summary>
        private bool CanSabotage => !Broken && boss && boss.Active && !boss.Dead
                                    && boss.AcceptsSabotage;

        public void Interact(PlayerInteractor who) => GameActions.InteractEntity(this);

        public void InteractServer(ulong byClient)
        {
            if (!CanSabotage) return;              // window may have closed mid-flight
            boss.PumpSabotaged(this);
        }

        // ---- called by the boss ----

        public void SetBroken(bool on)
        {
            // Repeated calls with the same value do nothing, so the explosion, sound and rumble
            // play once per break.
            if (Broken == on) return;
            Broken = on;
            if (on)
            {
                // The wheel starts at 900 degrees per second and Update decays it by 500 per
                // second, about 1.8 s of spin; unbreaking does not restart it.
                spin = 900.0f;
                MowerAttacks.Explosion(transform.position + Vector3.up * 2.0f, 1.2f, 0.0f, null);
                AudioManager.PlayLocal("impact_metal", transform.position, 1.0f, 60.0f);
                Rumble.Pulse(0.5f, 0.6f, 0.25f);
            }
        }

        /// <summary>
        /// Last lamp state drawn, starting at -1 so the first Update always paints it.
        /// </summary>
        private int shown = -1;
        private void Update()
        {
            if (wheel && spin > 1.0f)
            {
                wheel.Rotate(0f, 0f, spin * Time.deltaTime, Space.Self);
                spin = Mathf.MoveTowards(spin, 0f, Time.deltaTime * 500f);
            }
            bool vulnerable = !Broken && boss && boss.Active && !boss.Dead;
            // Lamp codes: 0 broken, 1 locked, 2 vulnerable; vulnerable ignores AcceptsSabotage, so
            // it can show while CanSabotage is false.
            int s = Broken ? 0 : (vulnerable ? 2 : 1);
            if (s != shown)
            {
                shown = s;
                if (brokenFx) brokenFx.SetActive(Broken);
                if (marker) marker.SetActive(vulnerable);
                if (lamp)
                {
                    Color c = Broken ? new Color(0.25f, 0.25f, 0.28f)
                        : (vulnerable ? new Color(1f, 0.3f, 0.2f)
                                      : new Color(1f, 0.7f, 0.2f));
                    // Material is rebuilt only when the code changes; the broken lamp gets a black
                    // emission, the others emit twice their colour.
                    lamp.sharedMaterial = MaterialLibrary.Toon(c, 0f, Broken ? (Color?)Color.black : c * 2f);
                }
            }
        }
    }

    // Caves Leviathan arena: her tide. The water room is the cave's flood; its surface
    // moves between the given levels. Everything that floats on it is lifted by the
    // same delta.
    [RequireComponent(typeof(WaterVolume))]
    public class TideWater : MonoBehaviour
    {
        [Tooltip("Surface heights (world y) for each level index")]
        public float[] levels = { 0.5f, 8.0f };
        [Tooltip("World height of the bottom of the water")]
        public float floorY;
        [Tooltip("Things that float on the surface (offset kept from the build)")]
        public Transform[] followers;
        public float metresPerSecond = 1.6f;

        private WaterVolume water;
        private Transform sheet;
        private float rate;
        /// <summary>
        /// Each follower's height above the surface as measured in Awake, reapplied on every move.
        /// </summary>
        private float[] followOffsets;

        public int Level { get; private set; }
        public float Surface { get; private set; }
        public float Goal => levels[Level];
        public bool Settled => Mathf.Abs(Surface - Goal) < 0.03f;
        /// <summary>
        /// Fetches the component lazily so callers reaching it before Awake still get it.
        /// </summary>
        public WaterVolume Water => water ? water : (water = GetComponent<WaterVolume>());

        private void Awake()
        {
            water = GetComponent<WaterVolume>();
            sheet = transform.Find("Surface");
            Surface = water.Surface;
            rate = metresPerSecond;
            // Picks the level nearest the built surface; with levels {0.5, 8} and a surface at 3,
            // distances 2.5 and 5 select index 0, and ties keep the lower index.
            float best = float.MaxValue;
            for (int i = 0; i < levels.Length; i++)
            {
                float d = Mathf.Abs(levels[i] - Surface);
                if (d < best) { best = d; Level = i; }
            }
            if (followers != null)
            {
                followOffsets = new float[followers.Length];
                for (int i = 0; i < followers.Length; i++)
                    if (followers[i]) followOffsets[i] = followers[i].position.y - Surface;
            }
        }

        /// <summary>
        /// Out-of-range indices are clamped; a non-positive rate falls back to metresPerSecond and
        /// replaces any earlier override.
        /// </summary>
        public void SetLevel(int i, float metresPerSec = -1.0f)
        {
            Level = Mathf.Clamp(i, 0, levels.Length - 1);
            rate = metresPerSec > 0 ? metresPerSec : metresPerSecond;
        }

        // Jump there (player install / snapshot catch-up).
        public void Snap(int i)
        {
            // SetLevel resets the rate too, so a snap also drops any custom speed set before it.
            SetLevel(i);
            Surface = Goal;
            Apply();
        }

        private void Update()
        {
            // Goal indexes levels, so levels must not be empty.
            if (Mathf.Approximately(Surface, Goal)) return;
            // With the defaults, rising from 0.5 to 8 at 1.6 m/s takes about 4.7 s.
            Surface = Mathf.MoveTowards(Surface, Goal, rate * Time.deltaTime);
            Apply();
        }

        private void Apply()
        {
            // A collider stretching below the surface would shove the controller down.
            float h = Mathf.Max(0.04f, Surface - floorY);
            // Assumes size is the volume's box dimensions; the height becomes the water depth.
            var size = water.size;
            size.y = h;
            water.size = size;

            var p = transform.position;
            // Keeps the box bottom on floorY: with floorY 0 and a surface of 8, h is 8, the centre
            // sits at 4 and the sheet at local 3.98.
            p.y = floorY + h / 2.0f;
            transform.position = p;

            // The surface quad sits on top of whatever the trigger currently holds.
            if (sheet) sheet.localPosition = new Vector3(0.0f, h / 2.0f - 0.02f, 0.0f);

            // followOffsets is only built in Awake, so followers added to the array later are out
            // of step with it.
            if (followers != null && followOffsets != null)
            {
                for (int i = 0; i < followers.Length; i++)
                {
                    if (!followers[i]) continue;
                    var q = followers[i].position;
                    q.y = Surface + followOffsets[i];
                    followers[i].position = q;
                }
            }
        }
    }

    // Caves Leviathan arena, darkness: while the local player is inside the area the
    // level's lighting drains away and the fog closes in; every lit lantern gives some
    // of it back. It relights itself whenever you leave the area.
    public class CavernDarkness : MonoBehaviour
    {
        public Bounds area;
        public GlowLantern[] lanterns;
        [Range(0, 1)]
        public float darkness = 0.22f;
        /// <summary>
        /// Lighting snapshot taken when darkening starts; every change is a multiple of these, and
        /// Restore puts them back.
        /// </summary>
        private Color sky0, eq0, gr0, fog0;
        private float fs0, fe0, k = 1f;
        private bool saved;

        private void Update()
        {
            var me = PlayerController.Instance;
            bool inside = me && area.Contains(me.transform.position + Vector3.up);
            int lit = 0;
            if (lanterns != null)
                foreach (var l in lanterns) if (l && l.Done) lit++;
            // With darkness 0.22 and 2 of 4 lanterns lit, the lit share 0.425 gives 0.22 + 0.78 ×
            // 0.425 ≈ 0.55; all lit caps at about 0.88; an empty lantern list means no darkening.
            float want = inside
                ? Mathf.Lerp(darkness, 1f, lanterns != null && lanterns.Length > 0 ? (float)lit / lanterns.Length * 0.85f : 1f)
                : 1f;

            if (!saved)
            {
                // Nothing is saved or touched until darkening is actually wanted, so the level's
                // own lighting is never overwritten at full brightness.
                if (Mathf.Approximately(want, 1f)) return;
                saved = true;
                sky0 = RenderSettings.ambientSkyColor;
                eq0 = RenderSettings.ambientEquatorColor;
                gr0 = RenderSettings.ambientGroundColor;
                fog0 = RenderSettings.fogColor;
                fs0 = RenderSettings.fogStartDistance;
                fe0 = RenderSettings.fogEndDistance;
            }

            // Brightness factor moves 0.6 per second, so full to 0.22 takes about 1.3 s.
            k = Mathf.MoveTowards(k, want, Time.deltaTime * 0.6f);
            RenderSettings.ambientSkyColor = sky0 * k;
            RenderSettings.ambientEquatorColor = eq0 * k;
            RenderSettings.ambientGroundColor = gr0 * k;
            RenderSettings.fogColor = fog0 * k;
            // Close the fog in as it gets dark; open back up to the level's own range.
            float t = Mathf.InverseLerp(darkness, 1f, k);
            RenderSettings.fogStartDistance = Mathf.Lerp(1f, fs0, t);
            RenderSettings.fogEndDistance = Mathf.Lerp(18f, fe0, t);
            // Dropping the snapshot once fully relit outside means the next entry captures
            // whatever lighting the level has by then.
            if (Mathf.Approximately(k, 1f) && !inside) saved = false;
        }

        private void OnDisable() => Restore();
        private void OnDestroy() => Restore();
        /// <summary>
        /// Runs on disable and destroy so the global RenderSettings are not left dark; without a
        /// snapshot there is nothing to undo.
        /// </summary>
        private void Restore()
        {
            if (!saved) return;
            RenderSettings.ambientSkyColor = sky0;
            RenderSettings.ambientEquatorColor = eq0;
            RenderSettings.ambientGroundColor = gr0;
            RenderSettings.fogColor = fog0;
            RenderSettings.fogStartDistance = fs0;
            RenderSettings.fogEndDistance = fe0;
            saved = false;
            k = 1f;
        }
    }

    // The dark caverns: glow lanterns are woken by interacting with them; once lit they
    // stay lit, swap in the lit material and fade their light up.
    public class GlowLantern : MonoBehaviour, IInteractable, Net.IServerInteractable, IRoomTask
    {
        public Renderer bulb;
        public Material litMaterial;
        public Light glow;
        public string verb = "Wake the lantern mushroom";
        [Tooltip("Switched on with it (glowing fungus round it)")]
        public GameObject[] enableWhenLit;
        public float litIntensity = 3.5f;
        private NetEntity ne;
        private bool done, shown;
        private float t;

        /// <summary>
        /// Bit 2 of the NetEntity flags carries the lit state to peers that never ran
        /// CompleteServer.
        /// </summary>
        public bool Done => done || (ne && (ne.flags & 2) != 0);
        public Vector3 Position => transform.position;

        private void Awake()
        {
            ne = GetComponent<NetEntity>();
            if (glow) { glow.enabled = false; glow.intensity = 0f; }
            if (enableWhenLit != null) foreach (var g in enableWhenLit)
                if (g) g.SetActive(false);
        }

        public string GetPrompt(PlayerInteractor who) => Done ? null : verb;
        public bool CanInteract(PlayerInteractor who) => !Done;
        public void Interact(PlayerInteractor who) => GameActions.InteractEntity(this);
        /// <summary>
        /// The server-side path skips the CanInteract check and relies on CompleteServer ignoring
        /// an already lit lantern.
        /// </summary>
        public void InteractServer(ulong byClient) => CompleteServer();

        public void CompleteServer()
        {
            // Setting both the local flag and the net flag makes Done hold either way.
            if (Done) return;
            done = true;
            if (ne) ne.flags |= 2;
        }

        private void Update()
        {
            if (!Done) return;
            // One-shot swap to the lit look, run on whichever peer first sees Done, including late
            // joiners.
            if (!shown)
            {
                shown = true;
                if (bulb && litMaterial) bulb.sharedMaterial = litMaterial;
                if (glow) glow.enabled = true;
                if (enableWhenLit != null) foreach (var g in enableWhenLit)
                    if (g) g.SetActive(true);
                AudioManager.PlayLocal("power_on", transform.position + Vector3.up * 2f, 0.8f, 35f);
                MowerAttacks.Puff(transform.position + Vector3.up * 2.6f, 1.4f,
                    new Color(0.5f, 1f, 0.9f), 0.8f);
            }
            if (t < 1f)
            {
                t = Mathf.MoveTowards(t, 1f, Time.deltaTime * 0.8f);
                // t climbs over 1.25 s; the flicker term fades with 1 - t, so the light settles at
                // 0.9 × litIntensity, 3.15 with the default 3.5.
                if (glow) glow.intensity = litIntensity * Mathf.SmoothStep(0f, 1f, t)
                    * (0.9f + Mathf.Sin(Time.time * 30f) * 0.1f * (1f - t));
            }
        }
    }
}
