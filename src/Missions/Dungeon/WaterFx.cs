/*
 * Flooded-level effects and pieces of two boss fights. WaterFx is a lazily created singleton. Each
 * frame it samples WaterVolume at the camera to set a screen tint, and at the player's head to
 * drain or refill an air value, and it hurts the player once that value runs out. In the Scrapjaw
 * fight, CargoCrane takes the player's interaction, ScrapjawBoss.CraneDropped decides whether the
 * boss was hit, and the EvDrop, EvRip and EvMagnet events it sends are turned into crane and
 * magnet effects by OnCustom. CrusherPress moves a press head to match a HazardZone's state, and
 * EmpMine shows a state that the Hargrove boss sets through Apply.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Missions.Dungeon
{
    /// <summary>Flooded-level polish: a tint when the local player's camera is under water, and an oxygen bar that
    /// drains while the player's head is in non-breathable water (and refills outside it or near an air pocket).</summary>
    public class WaterFx : MonoBehaviour
    {
        /// <summary>
        /// Ensure fills this slot and OnDestroy clears it, so Air reports 1 (full) whenever no
        /// instance exists.
        /// </summary>
        private static WaterFx instance;
        public static float Air => instance ? instance.air : 1f;

        private Canvas canvas;
        private Image overlay, airFill;
        private GameObject airBar;
        private Text airText;
        /// <summary>
        /// air is a fraction kept between 0 (empty) and 1 (full); hurtTick counts down between
        /// out-of-air hurts.
        /// </summary>
        private float air = 1f, hurtTick;

        /// <summary>
        /// Calling this again while the instance lives does nothing.
        /// </summary>
        public static void Ensure()
        {
            if (instance) return;
            instance = new GameObject("WaterFx").AddComponent<WaterFx>();
        }

        /// <summary>
        /// Builds the UI under a canvas parented to this object; Update reads overlay, airBar,
        /// airFill and airText, and Unity runs Start before the first Update.
        /// </summary>
        private void Start()
        {
            canvas = UI.UIFactory.CreateCanvas("WaterCanvas", 6, transform);
            overlay = UI.UIFactory.Image("Underwater", canvas.transform, new Color(0, 0, 0, 0), null, false);
            UI.UIFactory.Stretch(overlay.rectTransform, 0f);
            // The full-screen overlay is kept out of UI raycasts so it does not block clicks on UI
            // beneath it.
            overlay.raycastTarget = false;

            airBar = new GameObject("AirBar", typeof(RectTransform));
            airBar.transform.SetParent(canvas.transform, false);
            UI.UIFactory.Place((RectTransform)airBar.transform, new Vector2(0.5f, 0), new Vector2(0, 175), new Vector2(360, 40), new Vector2(0.5f, 0));
            airText = UI.UIFactory.Text("AirText", airBar.transform, "AIR", 20, TextAnchor.UpperCenter, new Color(0.7f, 0.95f, 1f));
            UI.UIFactory.Place(airText.rectTransform, new Vector2(0.5f, 1), Vector2.zero, new Vector2(360, 22), new Vector2(0.5f, 1));
            var back = UI.UIFactory.Image("Bg", airBar.transform, new Color(0.02f, 0.05f, 0.1f, 0.8f), UI.UIFactory.RoundSprite, true);
            UI.UIFactory.Place(back.rectTransform, new Vector2(0.5f, 0), Vector2.zero, new Vector2(340, 16), new Vector2(0.5f, 0));
            airFill = UI.UIFactory.Image("Fill", back.transform, new Color(0.45f, 0.85f, 1f), null, false);
            // The fill stretches over the background with a 3-pixel inset; Update shows the air
            // level by moving anchorMax.x.
            airFill.rectTransform.anchorMin = Vector2.zero; airFill.rectTransform.anchorMax = Vector2.one;
            airFill.rectTransform.offsetMin = new Vector2(3, 3);
            airFill.rectTransform.offsetMax = new Vector2(-3, -3);
            // Hidden until the player first holds breath.
            airBar.SetActive(false);
        }

        private void Update()
        {
            var player = AlienGame.Player.PlayerController.Instance;
            // Prefers the player's own camera and falls back to Camera.main.
            var cam = player && player.mainCamera ? player.mainCamera : Camera.main;
            var vol = cam ? WaterVolume.At(cam.transform.position) : null;
            // The tint depends only on the camera's volume, so it works even with no player.
            overlay.color = vol ? vol.tint : new Color(0, 0, 0, 0);
            // With no player only the tint updates; air is left as it is.
            if (!player) return;

            float dt = Time.deltaTime;
            // Samples the water one unit above the feet. The current is applied only while
            // swimming and only when its squared length exceeds 0.001 (a length of about 0.03).
            var pitch = WaterVolume.At(player.transform.position + Vector3.up);
            if (pitch && pitch.current.sqrMagnitude > 0.001f && player.IsSwimming)
                player.Shove(pitch.current * dt * 4f);     // the water's flow, fed into the swim physics

            // Breath is judged at head height, 1.55 above the feet, while air pockets are searched
            // for at 1.2.
            var under = WaterVolume.At(player.transform.position + Vector3.up * 1.55f);
            bool holding = under && !under.breathable &&
                           !AirPocket.Near(player.transform.position + Vector3.up * 1.2f);
            // Draining takes airSeconds to empty a full bar, but never less than 5 s: airSeconds 3
            // gives 5 s, and 20 gives 20 s. Refilling adds half a bar per second, so empty to full
            // takes 2 s.
            if (holding)
                air = Mathf.Max(0, air - dt / Mathf.Max(5, under.airSeconds));
            else
                air = Mathf.Min(1, air + dt * 0.5f);

            // The bar stays visible while holding breath and until the refill reaches 0.999, then
            // hides.
            bool show = air < 0.999f || holding;
            if (airBar.activeSelf != show) airBar.SetActive(show);
            if (show)
            {
                // The fill's width follows air, with a floor of 0.001 of the bar.
                airFill.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, air), 1);
                // The fill turns red at 30% air or below.
                airFill.color = air > 0.3f ? new Color(0.45f, 0.85f, 1f) : new Color(1f, 0.45f, 0.35f);
                airText.text = air <= 0 ? "OUT OF AIR!" : holding ? "AIR" : "AIR (refilling)";
            }
            // Hurts only while still holding breath at zero air: 6 damage whenever hurtTick runs
            // down, then every 0.5 s. hurtTick is not reset on surfacing, so the first hurt can
            // land at once.
            if (air <= 0 && holding)
            {
                hurtTick -= dt;
                if (hurtTick <= 0)
                {
                    hurtTick = 0.5f;
                    DungeonAttacks.Hurt(6f, "OUT OF AIR!");
                }
            }

            // The canvas is shown while the player has input focus or the camera is in water.
            canvas.enabled = AlienGame.Core.InputFocus.PlayerHasFocus || vol;
        }

        /// <summary>
        /// Clears the slot only if it still points at this component.
        /// </summary>
        private void OnDestroy() { if (instance == this) instance = null; }
    }
}

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>Scrapjaw's ceiling cranes. At the marked spot, interact while the crane is ready to drop the
    /// container; if the boss stands under it, it is stunned. From phase 2 the boss may rip a crane out.</summary>
    public class CargoCrane : MonoBehaviour, AlienGame.Player.IInteractable, AlienGame.Net.IServerInteractable
    {
        /// <summary>
        /// ScrapjawBoss.Awake sets index and boss; index is the crane's position in the boss's
        /// array and addresses it in EvDrop and EvRip events.
        /// </summary>
        public int index;
        public ScrapjawBoss boss;
        [Tooltip("The hanging container")] public Transform container;
        [Tooltip("The glowing target ring on the deck")] public Renderer mark;
        /// <summary>
        /// The horizontal radius around DropPoint that counts the boss as hit; 0.7 of it (2.52 with
        /// the default) is the danger zone for the local player on a miss.
        /// </summary>
        public float hitRadius = 3.6f;
        /// <summary>
        /// Seconds from a drop until readyAt allows Ready again.
        /// </summary>
        public float rewind = 12f;

        public bool Ripped { get; private set; }
        /// <summary>
        /// Ready is false once ripped, for the whole Drop coroutine until the container is back,
        /// and until readyAt passes.
        /// </summary>
        public bool Ready => !Ripped && !dropping && Time.time >= readyAt;
        public Vector3 DropPoint => mark ? mark.transform.position : transform.position;

        private Vector3 hangPos;
        private bool dropping;
        private float readyAt;

        /// <summary>
        /// The container's position at Awake is where it hangs and where Drop hauls it back.
        /// </summary>
        private void Awake() { if (container) hangPos = container.position; }

        public string GetPrompt(AlienGame.Player.PlayerInteractor who)
        {
            if (Ripped) return null;
            if (!Ready) return "Crane winding back up...";
            return "Release the cargo crane";
        }
        /// <summary>
        /// Local checks only; InteractServer repeats them before acting.
        /// </summary>
        public bool CanInteract(AlienGame.Player.PlayerInteractor who) => Ready && boss && boss.Active && !boss.Dead;
        public void Interact(AlienGame.Player.PlayerInteractor who) => AlienGame.Net.GameActions.InteractEntity(this);

        public void InteractServer(ulong byClient)
        {
            if (!Ready || !boss || !boss.Active || boss.Dead) return;
            // Setting readyAt at once makes Ready false, so a second request that arrives before
            // the drop animation starts is refused.
            readyAt = Time.time + rewind;
            boss.CraneDropped(this);
        }

        private void Update()
        {
            if (!mark) return;
            bool live = Ready && boss && boss.Active;
            float pulse = 0.45f + Mathf.Sin(Time.time * 6f) * 0.25f;
            var col = live ? new Color(1f, 0.75f, 0.2f) : new Color(0.4f, 0.4f, 0.45f);
            mark.sharedMaterial = AlienGame.Core.MaterialLibrary.Toon(col, 0, live ? col * pulse : col * 0.2f);
        }

        /// <summary>The drop animation (runs on host and clients). `hit` = the boss was under it.</summary>
        public void PlayDrop(bool hit)
        {
            if (container) StartCoroutine(Drop(hit));
            // Peers that never ran InteractServer also get readyAt here, so every peer sees the
            // crane as not Ready.
            readyAt = Time.time + rewind;
        }

        private System.Collections.IEnumerator Drop(bool hit)
        {
            dropping = true;
            var ground = DropPoint + Vector3.up * 1.4f;
            // On a hit the container lands 5.2 above the boss instead of 1.4 above the mark.
            if (hit && boss) ground = boss.transform.position + Vector3.up * 5.2f;
            float t = 0;
            while (t < 1f)
            {
                // t reaches 1 after 0.55 s, and t*t makes the fall speed up; Lerp clamps any
                // overshoot past 1.
                t += Time.deltaTime / 0.55f;
                container.position = Vector3.Lerp(hangPos, ground, t * t);
                yield return null;
            }
            // impact: visual + sound, and a hurt for the local player standing under a miss
            Boss.Mower.MowerAttacks.Explosion(ground, hit ? 2.5f : 1.6f);
            AlienGame.Core.Rumble.Pulse(0.8f, 0.9f, 0.35f);
            AlienGame.Audio.AudioManager.PlayLocal("impact_metal", ground, 1f, 80f);
            var me = AlienGame.Player.PlayerController.Instance;
            // Only on a miss, and using full 3D distance from the mark.
            if (me && !hit && (me.transform.position - DropPoint).magnitude < hitRadius * 0.7f)
                DungeonAttacks.Hurt(15, "WATCH OUT BELOW!");
            // With rewind 12 this waits 9 s, then hauls back over 2.5 s, so the container returns
            // about 12.05 s after release. readyAt opens at 12 s, but Ready stays false until
            // dropping clears.
            yield return new WaitForSeconds(Mathf.Max(1f, rewind - 3f));
            // Stops with dropping still set; Ready is already false through Ripped.
            if (Ripped) yield break;
            t = 0;
            var from = container.position;
            while (t < 1f)
            {
                t += Time.deltaTime / 2.5f;
                // SmoothStep eases both the start and the end of the haul.
                container.position = Vector3.Lerp(from, hangPos, Mathf.SmoothStep(0, 1, t));
                yield return null;
            }
            dropping = false;
        }

        /// <summary>Rip the crane out of its mount: it crashes, unusable.</summary>
        public void Rip()
        {
            // A crane can be ripped only once.
            if (Ripped) return;
            Ripped = true;
            if (container) StartCoroutine(Fall());
        }

        private System.Collections.IEnumerator Fall()
        {
            var from = container.position;
            // Lands 1.2 above the mark, offset by a random point up to 1.5 units away.
            var to = DropPoint + Vector3.up * 1.2f + Random.insideUnitSphere * 1.5f;
            float t = 0;
            while (t < 1f)
            {
                t += Time.deltaTime / 0.7f;
                container.position = Vector3.Lerp(from, to, t * t);
                container.Rotate(80 * Time.deltaTime, 0, 40 * Time.deltaTime);
                yield return null;
            }
            Boss.Mower.MowerAttacks.Explosion(to, 2f);
            // Hides the ring for good once the crane is down.
            if (mark) mark.gameObject.SetActive(false);
        }
    }

    /// <summary>Scrapjaw: three-phase boss. Pulls players in during its magnet beam, is vulnerable while its
    /// plating is open, and is stunned by a crane drop.</summary>
    public class ScrapjawBoss : DungeonBoss
    {
        public CargoCrane[] cranes;
        public Transform claw;
        [Tooltip("Salvage drones parked (active but dormant) in cradles round the bay")]
        public List<DungeonEnemy> drones = new List<DungeonEnemy>();
        public float moveSpeed = 3.2f;

        /// <summary>
        /// Vulnerable and Stunned are time windows, true until the stored timestamp passes.
        /// </summary>
        public override bool Vulnerable => Time.time < exposedUntil;
        public bool Stunned => Time.time < stunnedUntil;
        private float exposedUntil, stunnedUntil;
        /// <summary>
        /// The index of the next drone to wake, shared by both phases, so each drone is summoned at
        /// most once.
        /// </summary>
        private int dronesSent;
        private bool magnetOn;
        private float magnetUntil;

        /// <summary>
        /// Event kinds sent through DungeonNet.Send and matched in OnCustom.
        /// </summary>
        public const byte EvDrop = 101, EvRip = 102, EvMagnet = 103;

        protected override void Awake()
        {
            base.Awake();
            // Plain assignment makes this boss's handler replace any handler set before.
            DungeonDirector.CustomEvent = OnCustom;
            // Null slots are skipped but still use up their index, so event indices always match
            // array positions.
            for (int i = 0; i < cranes.Length; i++) if (cranes[i]) { cranes[i].index = i; cranes[i].boss = this; }
        }

        /// <summary>
        /// Bit 1 means vulnerable and bit 2 means stunned, as read back in ApplyFlags.
        /// </summary>
        protected override int StateFlags() => (Vulnerable ? 1 : 0) | (Stunned ? 2 : 0);
        protected override void ApplyFlags(int flags)
        {
            // A received flag keeps the window 0.3 s ahead, so it lapses 0.3 s after flags stop
            // arriving. A longer window already open locally is left alone.
            if ((flags & 1) != 0) exposedUntil = Mathf.Max(exposedUntil, Time.time + 0.3f);
            if ((flags & 2) != 0) stunnedUntil = Mathf.Max(stunnedUntil, Time.time + 0.3f);
        }

        protected override void Update()
        {
            base.Update();
            // plate open/close + magnet feedback
            if (visual)
            {
                var plates = visual.Find("Plates");
                // The plates ease toward their open scale while vulnerable and back to normal
                // otherwise.
                if (plates) plates.localScale = Vector3.Lerp(plates.localScale, Vulnerable ? new Vector3(1.35f, 0.6f, 1.35f) : Vector3.one, Time.deltaTime * 8f);
                var core = visual.Find("Core");
                if (core) core.gameObject.SetActive(Vulnerable);
            }
            if (magnetOn)
            {
                // The pull still applies on the frame the magnet switches off.
                if (Time.time > magnetUntil) magnetOn = false;
                var me = AlienGame.Player.PlayerController.Instance;
                // Pulls only the local player, and only while alive.
                if (me && me.GetComponent<AlienGame.Player.PlayerHealth>() is { Dead: false } h)
                {
                    var pull = transform.position - me.transform.position; pull.y = 0;
                    // No pull within 3 units or beyond 40 units horizontally; otherwise a push of
                    // 9 × deltaTime per frame toward the boss.
                    if (pull.magnitude > 3f && pull.magnitude < 40f) me.Shove(pull.normalized * 9f * Time.deltaTime);
                }
            }
        }

        protected override IEnumerator Brain()
        {
            yield return new WaitForSeconds(1.5f);
            while (!Dead)
            {
                // While stunned the brain idles frame by frame until the window ends.
                if (Stunned) { yield return null; continue; }
                var pos = NearestPlayer(out float d);
                // phase 3: now and then a magnet beam, a short warning, then slams during the pull
                if (Phase >= 3 && Random.value < 0.35f)
                {
                    // f = 3.2 becomes the magnet's duration in OnCustom; the 1.2 s wait is the
                    // warning before up to three slams 1 s apart.
                    DungeonNet.Send(EvMagnet, transform.position, Vector3.zero, 0, 3.2f);
                    yield return new WaitForSeconds(1.2f);
                    for (int i = 0; i < 3 && !Dead && !Stunned; i++)
                    {
                        Slam(transform.position + transform.forward * 2.5f, 4.2f, 22f, 0.8f, ShotStyle.Rock);
                        yield return new WaitForSeconds(1.0f);
                    }
                    continue;
                }
                // Beyond 9 units: it closes in for up to 2.2 s, stops within 4 units and stays 3
                // units inside the arena, then fires a fan of 3 rocks, or 5 from phase 2.
                if (d > 9f)
                {
                    float w = 0;
                    while (w < 2.2f && !Dead && !Stunned)
                    {
                        w += Time.deltaTime;
                        pos = NearestPlayer(out d);
                        var to = pos - transform.position; to.y = 0;
                        if (to.magnitude > 4f) transform.position += to.normalized * moveSpeed * Time.deltaTime;
                        Face(pos, 4f);
                        if (arena) transform.position = arena.ClampInside(transform.position, 3f);
                        yield return null;
                    }
                    if (!Dead && !Stunned)
                    {
                        var tp = NearestPlayer(out _);
                        Fan(transform.position + Vector3.up * 4f, tp + Vector3.up, Phase >= 2 ? 5 : 3, 18f, 17f, ShotStyle.Rock, 10f);
                    }
                    yield return new WaitForSeconds(0.8f);
                }
                else
                {
                    // Close range: turn, slam just ahead, then a 1.4 s recovery.
                    yield return TurnTo(pos, 0.5f);
                    Slam(transform.position + transform.forward * 2.6f, 3.4f, 20f, 0.7f, ShotStyle.Rock);
                    yield return new WaitForSeconds(1.4f);
                }
            }
        }

        protected override void OnPhase(int phase)
        {
            // Any phase other than 2 gets the magnet line.
            Net.Toasts.All(phase == 2 ? "SCRAPJAW: \"SALVAGE PROTOCOL: DISMANTLE THE CRANES.\"" : "SCRAPJAW: \"MAGNET: FULL POWER.\"");
            if (phase == 2) StartCoroutine(SendDrones(2));
            if (phase == 3) StartCoroutine(SendDrones(2));
        }

        private IEnumerator SendDrones(int n)
        {
            // Stops early once every drone in the list has been used; 0.6 s between summons.
            for (int i = 0; i < n && dronesSent < drones.Count; i++)
            {
                var d = drones[dronesSent++];
                // A null slot still uses up its index.
                if (d) Summon(d);
                yield return new WaitForSeconds(0.6f);
            }
        }

        public void CraneDropped(CargoCrane crane)
        {
            // Horizontal distance only: with the default 3.6 radius, a boss 3 units from the mark
            // is hit and one 4 units away is not.
            var d = (crane.DropPoint - transform.position); d.y = 0;
            bool hit = d.magnitude < crane.hitRadius;
            // The hit result travels as f = 1 or 0, and OnCustom plays the drop from it; a miss
            // ends here.
            DungeonNet.Send(EvDrop, crane.DropPoint, Vector3.zero, crane.index, hit ? 1f : 0f);
            if (!hit) return;
            // the stun: exposed + stunned for a good window, and a chunk of health
            exposedUntil = Time.time + 7f;
            stunnedUntil = Time.time + 6f;
            Health -= maxHealth * 0.06f;
            TakeDamage(0.01f);
            Net.Toasts.All("CRUNCH! Scrapjaw's armour is cracked open: BURN IT!");
            // From phase 2 onward, a hit schedules a rip.
            if (Phase >= 2) StartCoroutine(RipLater());
        }

        private IEnumerator RipLater()
        {
            // Waits until just after the 6 s stun ends.
            yield return new WaitForSeconds(6.5f);
            if (Dead) yield break;
            int remaining = 0;
            foreach (var c in cranes) if (c && !c.Ripped) remaining++;
            // At least one crane is always left: a rip happens only when two or more are still
            // standing.
            if (remaining <= 1) yield break;
            // Rips the first Ready crane in array order and none if none is Ready. The crane just
            // dropped is still winding back, so it is passed over.
            foreach (var c in cranes)
                if (c && !c.Ripped && c.Ready)
                {
                    DungeonNet.Send(EvRip, c.DropPoint, Vector3.zero, c.index, 0);
                    Net.Toasts.All("Scrapjaw ripped a crane out of the ceiling!");
                    break;
                }
        }

        private void OnCustom(byte kind, Vector3 a, Vector3 b, int i, float f)
        {
            // Out-of-range indices are ignored; f above 0.5 decodes as a hit.
            if (kind == EvDrop && i >= 0 && i < cranes.Length) cranes[i].PlayDrop(f > 0.5f);
            else if (kind == EvRip && i >= 0 && i < cranes.Length) cranes[i].Rip();
            else if (kind == EvMagnet) { magnetOn = true; magnetUntil = Time.time + f;
                AlienGame.Audio.AudioManager.PlayLocal("gravity_loop", a, 0.8f, 60f);
                PlayerHUDToast("MAGNET! Run against the pull!"); }
        }

        /// <summary>
        /// Shows nothing when there is no HUD instance.
        /// </summary>
        private static void PlayerHUDToast(string s) => UI.PlayerHUD.Instance?.ShowToast(s);

    }

    /// <summary>A freight press whose head slams down while its paired HazardZone is on, and shakes during the
    /// warning.</summary>
    public class CrusherPress : MonoBehaviour
    {
        public AlienGame.Missions.Planets.HazardZone hazard;
        [Tooltip("The press head (moves down along -Y)")] public Transform head;
        public float drop = 5f;
        /// <summary>
        /// The head's resting local position, recorded in Awake.
        /// </summary>
        private Vector3 up;
        /// <summary>
        /// Last frame's state, used to play the impact sound once as the press turns On.
        /// </summary>
        private AlienGame.Missions.Planets.HazardZone.State last;

        private void Awake() { if (head) up = head.localPosition; }

        private void Update()
        {
            if (!hazard || !head) return;
            var s = hazard.Current;
            var target = up;
            float speed = 4.5f;
            // On slams the head down by `drop` at 40 units/s; Off returns it at 4.5 units/s;
            // Warning lowers it 0.25 and jitters it 0.04 sideways.
            if (s == AlienGame.Missions.Planets.HazardZone.State.On) { target = up + Vector3.down * drop; speed = 40f; }
            else if (s == AlienGame.Missions.Planets.HazardZone.State.Warning)
                target = up + new Vector3(Mathf.Sin(Time.time * 60f) * 0.04f, -0.25f, 0);
            head.localPosition = Vector3.MoveTowards(head.localPosition, target, speed * Time.deltaTime);
            if (s == AlienGame.Missions.Planets.HazardZone.State.On && last != AlienGame.Missions.Planets.HazardZone.State.On)
                AlienGame.Audio.AudioManager.PlayLocal("impact_metal", head.position, 0.8f, 30f);
            last = s;
        }
    }

    /// <summary>An EMP mine in Hargrove's fight: taken in phase 1, then carried, armed and spent. The boss drives
    /// the replicated state; this shows it.</summary>
    public class EmpMine : MonoBehaviour, AlienGame.Player.IInteractable, AlienGame.Net.IServerInteractable
    {
        public enum MineState : int { Stored, Carried, Armed, Spent }

        public int index;
        public HargroveMechBoss boss;
        [Tooltip("The mine's look (moves with the state)")] public Transform visual;
        [Tooltip("Pulsing light ring")] public Renderer glow;
        public Light lamp;

        public MineState State { get; private set; } = MineState.Stored;
        /// <summary>
        /// Carrier is the client id of the player holding the mine; it is used while the mine is
        /// Carried.
        /// </summary>
        public ulong Carrier { get; private set; }
        public Vector3 ArmedAt { get; private set; }
        public float ArmedTime { get; private set; }

        private Vector3 home;
        private Collider col;
        private MaterialPropertyBlock mpb;

        private void Awake()
        {
            // The stored resting spot that Update keeps the visual at.
            home = visual ? visual.position : transform.position;
            col = GetComponent<Collider>();
        }

        public string GetPrompt(AlienGame.Player.PlayerInteractor who)
        {
            if (State != MineState.Stored || !boss || !boss.Active || boss.Dead) return null;
            if (boss.Phase != 1) return "EMP mines are offline";
            if (boss.LocalCarrying) return "You're already carrying a mine";
            return "Take the EMP mine";
        }
        public bool CanInteract(AlienGame.Player.PlayerInteractor who)
            => State == MineState.Stored && boss && boss.Active && !boss.Dead && boss.Phase == 1 && !boss.LocalCarrying;
        public void Interact(AlienGame.Player.PlayerInteractor who) => AlienGame.Net.GameActions.InteractEntity(this);

        public void InteractServer(ulong byClient) { if (boss) boss.MinePickupServer(this, byClient); }

        /// <summary>Applied on every peer for a replicated change of state.</summary>
        public void Apply(MineState s, ulong carrier, Vector3 at)
        {
            // ArmedAt and ArmedTime change only when arming; the collider is on only while Stored.
            State = s; Carrier = carrier;
            if (s == MineState.Armed) { ArmedAt = at; ArmedTime = Time.time;
                AlienGame.Audio.AudioManager.PlayLocal("alarm_beep", at, 0.7f, 30f); }
            if (visual) visual.gameObject.SetActive(s != MineState.Spent);
            if (col) col.enabled = s == MineState.Stored;
        }

        /// <summary>
        /// Looks up the networked player by id, falls back to the local controller for the local
        /// id, and returns null if neither is found.
        /// </summary>
        public static Transform PlayerTransform(ulong id)
        {
            var np = Net.Net.GetPlayer(id);
            if (np) return np.transform;
            if (id == Net.Net.LocalClientId && Player.PlayerController.Instance) return Player.PlayerController.Instance.transform;
            return null;
        }

        private void Update()
        {
            if (!visual) return;
            // Spent has no case; Apply has already hidden the visual.
            switch (State)
            {
                case MineState.Stored:
                    visual.position = home;
                    visual.rotation = Quaternion.Euler(0, Time.time * 40f, 0);
                    break;
                case MineState.Carried:
                {
                    // held in front of the carrier: at their chest, ahead of them, following them around
                    var t = PlayerTransform(Carrier);
                    // If the carrier cannot be found, the visual stays where it last was.
                    if (t)
                    {
                        var want = t.position + t.forward * 0.55f + t.right * 0.45f + Vector3.up * 0.75f;
                        visual.position = Vector3.Lerp(visual.position, want, Time.deltaTime * 14f);
                        visual.rotation = Quaternion.Euler(0, t.eulerAngles.y + Time.time * 90f, 0);
                    }
                    break;
                }
                case MineState.Armed:
                    visual.position = ArmedAt;
                    visual.rotation = Quaternion.Euler(0, Time.time * 160f, 0);
                    break;
            }
            if (glow)
            {
                // Armed glow swings between 0.4 and 2.8; otherwise it breathes between 0.5 and
                // 1.3.
                float k = State == MineState.Armed ? 1.6f + Mathf.Sin(Time.time * 14f) * 1.2f : 0.9f + Mathf.Sin(Time.time * 3f) * 0.4f;
                var col = State == MineState.Armed ? new Color(0.4f, 0.9f, 1f) : new Color(0.3f, 0.75f, 1f);
                // One reused property block sets this renderer's emission without creating a new
                // material.
                if (mpb == null) mpb = new MaterialPropertyBlock();
                mpb.SetColor("_EmissionColor", col * k);
                glow.SetPropertyBlock(mpb);
            }
            // The armed lamp flickers between 1 and 4; otherwise it stays at 1.
            if (lamp) lamp.intensity = State == MineState.Armed ? 2.5f + Mathf.Sin(Time.time * 14f) * 1.5f : 1f;
        }
    }
}
