/*
 * Runs the holodeck training course. Awake snapshots every TutorialRespawn prop into a hidden
 * template holder. Start spawns a fully equipped player, builds an ordered list of steps, each
 * with its own completion check, and subscribes to static events from abductables, consoles and
 * targets. Each Update refreshes the dummy list, gathers control-use flags, handles stealth
 * resets, the hover pit, per-bay auto-equip and prop respawns, then marks done every unfinished
 * step whose check passes. The first unfinished step drives the waypoint and panel. OnDestroy
 * unhooks the static events and writes back the third-person setting captured in Start.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Player;
using AlienGame.Save;
using AlienGame.UI;
using AlienGame.Weapons;
using UnityEngine;

namespace AlienGame.Tutorial
{
    /// <summary>
    /// The holodeck training course: moves, sprints, hovers, hides, then one stop per gadget.
    /// Steps complete on their own as the player actually does them.
    /// Step on the EXIT pad any time to leave, or use the pause menu.
    /// </summary>
    [DefaultExecutionOrder(-500)]   // snapshot the props before their own scripts run
    public class TutorialDirector : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. OnDestroy clears it only if it still points at this object, so a newer
        /// director is not wiped.
        /// </summary>
        public static TutorialDirector Instance { get; private set; }

        /// <summary>
        /// When unassigned, the player spawns at the world origin with yaw 0.
        /// </summary>
        public Transform playerStart;

        [Tooltip("Seconds standing on the EXIT pad before the holodeck shuts down")]
        public float exitHold = 1.6f;

        public TutorialStep Current { get; private set; }
        public readonly List<TutorialStep> Steps = new List<TutorialStep>();
        public bool IsComplete { get; private set; }
        public bool Leaving { get; private set; }
        /// <summary>
        /// Fraction of the exit hold already done, for example 0.8 s on the pad with the default
        /// 1.6 gives 0.5.
        /// </summary>
        public float ExitProgress => exitTimer / exitHold;
        public TutorialPanel Panel => panel;
        public TutorialMarker Marker => waypoint;
        /// <summary>
        /// True during the 3.2 s countdown that TrackStealth starts when the guard spots the
        /// player.
        /// </summary>
        public bool StealthResetting => stealthResetTimer > 0;
        /// <summary>
        /// Counts every time a stealth reset is triggered and is never decreased.
        /// </summary>
        public int StealthResets { get; private set; }

        PlayerController pc;
        WeaponSystem ws;
        Cloak cloak;
        TutorialPanel panel;
        TutorialMarker waypoint;
        /// <summary>
        /// savedThirdPerson is written back to the save on destroy. initialThird is the camera mode
        /// at Start, and the view step compares against it each frame.
        /// </summary>
        bool savedThirdPerson, initialThird;
        /// <summary>
        /// lastJumpTime starts at -10 so the jump step's 4-second window cannot pass before any
        /// real jump.
        /// </summary>
        float sprintTime, hoverTime, exitTimer, stealthResetTimer, lastJumpTime = -10f;
        /// <summary>
        /// These flags latch true once the action is seen and are never cleared, so a step can pass
        /// from something done earlier.
        /// </summary>
        bool crouchedInDuct, consoleUsed, wheelPicked, cloakSeen, viewToggled, pauseSeen;
        bool abducted, thrown, melted;
        int pistolHits;
        /// <summary>
        /// Zone names the player is currently inside, so AutoEquip equips a gadget once per entry
        /// instead of every frame.
        /// </summary>
        readonly HashSet<string> insideBays = new HashSet<string>();
        /// <summary>
        /// Inactive root, so templates parented here never become active in the hierarchy and their
        /// scripts don't run.
        /// </summary>
        Transform templates;
        float respawnTick;
        readonly List<Tracked> tracked = new List<Tracked>();
        readonly List<TutorialDummy> dummies = new List<TutorialDummy>();
        float dummyScan;

        /// <summary>
        /// One entry per respawnable prop: the inactive template, the live instance, the original
        /// parent and pose, a timer that counts up to delay, the allowed wander distance, its bay
        /// and whether it currently needs a respawn.
        /// </summary>
        class Tracked
        {
            public GameObject template, current;
            public Transform parent;
            public Vector3 pos;
            public Quaternion rot;
            public float timer, delay, wander;
            public string bay;
            public bool needs;
        }

        void Awake()
        {
            Instance = this;
            templates = new GameObject("[HolodeckTemplates]").transform;
            // Deactivated before any clone is parented under it, so the copies made in the loop
            // stay dormant.
            templates.gameObject.SetActive(false);
            foreach (var r in FindObjectsByType<TutorialRespawn>(FindObjectsSortMode.None))
            {
                Tracked t = new Tracked
                {
                    current = r.gameObject, parent = r.transform.parent, pos = r.transform.position,
                    rot = r.transform.rotation, delay = r.delay, wander = r.wander, bay = r.bay
                };
                t.template = Instantiate(r.gameObject, templates);   // BEFORE Start() unregisters the props
                // Instantiate appends a clone suffix. Restoring the name keeps respawned copies
                // named like the scene original.
                t.template.name = r.gameObject.name;
                tracked.Add(t);
            }
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            Abductable.OnAnyAbducted -= OnAbducted;
            TutorialConsole.Used -= OnConsole;
            TutorialThrowTarget.Hit -= OnThrowHit;
            TutorialShootTarget.Hit -= OnShootHit;
            if (ws) ws.OnWheelToggled -= OnWheel;
            GameManager gm = GameManager.Instance;
            // Writes back the value captured in Start, so the stored setting ends as it was before
            // the course.
            if (gm != null && gm.Save != null) gm.Save.settings.thirdPerson = savedThirdPerson;
            WeaponSystem.DebugForceWheel = false;
        }

        void Start()
        {
            var gm = GameManager.Instance;
            // False when there is no GameManager or no save.
            savedThirdPerson = gm != null && gm.Save != null && gm.Save.settings.thirdPerson;

            pc = SpawnPlayer();
            ws = pc.GetComponent<WeaponSystem>();
            cloak = pc.GetComponent<Cloak>();
            // TrackControls completes the view step once the camera mode differs from this.
            initialThird = CameraMode.Instance && CameraMode.Instance.ThirdPerson;

            PlayerEnergy en = pc.GetComponent<PlayerEnergy>();
            en.regenPerSecond = 45f;      // so the warp / laser stops aren't coin-flips
            en.regenDelay = 0.4f;
            // The player starts with full energy.
            en.Refill(en.max);

            // Steps must exist before UpdateCurrent below and before the first Update runs their
            // checks.
            BuildSteps();

            Abductable.OnAnyAbducted += OnAbducted;
            TutorialConsole.Used += OnConsole;
            TutorialThrowTarget.Hit += OnThrowHit;
            TutorialShootTarget.Hit += OnShootHit;
            // The wheel event is hooked only when a WeaponSystem exists. OnDestroy unhooks under
            // the same condition.
            if (ws) ws.OnWheelToggled += OnWheel;

            waypoint = new GameObject("TutorialMarker").AddComponent<TutorialMarker>();
            PlayerHUD.Instance?.SetHidden(false);
            AudioManager.PlayMusic(AudioManager.HasMusic("hub") ? "hub" : "title");

            // The panel is created before UpdateCurrent, so its first Refresh shows the opening
            // step.
            panel = TutorialPanel.Create(this);
            UpdateCurrent();
            ShowCard("MOTHERSHIP HOLODECK", "Training Course",
                "Controls, stealth and every gadget. Nothing here counts... except your pride.", 4f);
            PlayerHUD.Instance?.ShowToast(TutorialText.Format(
                "Welcome, cadet! Follow the blue marker. Leave anytime: {Pause} > MAIN MENU or the EXIT pad."));
        }

        PlayerController SpawnPlayer()
        {
            Vector3 pos = playerStart ? playerStart.position : Vector3.zero;
            float yaw = playerStart ? playerStart.eulerAngles.y : 0f;
            SaveData save = GameManager.Instance ? GameManager.Instance.Save : null;
            // Without a save there is no unlock list to swap, so the factory is called directly.
            if (save == null) return PlayerFactory.Create(pos, yaw, true);

            // Describe a fully kitted-out operative WITHOUT saving: the next visit shows the real inventory.
            var saved = save.unlockedWeapons;
            // Every slot is unlocked only for the factory call. The finally block puts the
            // original list back even if Create throws, so nothing extra persists.
            save.unlockedWeapons = new List<string>(WeaponSystem.SlotOrder);
            try { return PlayerFactory.Create(pos, yaw, true); }
            finally { save.unlockedWeapons = saved; }
        }

        /// <summary>
        /// These handlers only latch flags. An abduction, console use or throw hit anywhere in the
        /// scene counts, not only in the matching bay.
        /// </summary>
        void OnAbducted(Abductable a) { abducted = true; }
        void OnConsole(TutorialConsole c) { consoleUsed = true; }
        void OnThrowHit(TutorialThrowTarget t) { thrown = true; }
        void OnShootHit(TutorialShootTarget t)
        {
            // Only the pistol counts (the stun ray taps the target too).
            if (ws && ws.Current is EarthlingPistol) pistolHits++;
        }
        /// <summary>
        /// Closing the wheel only sets a pending flag. TrackControls resolves it in the next Update
        /// by comparing against the weapon held when the wheel opened.
        /// </summary>
        void OnWheel(bool open) { if (!open) wheelPickedPending = true; }
        bool wheelPickedPending;
        WeaponBase beforeWheel;

        /// <summary>
        /// Section 0 holds the basics and section 1 the gadgets. List order decides which step is
        /// Current, but every unfinished check runs every frame, so steps can complete out of
        /// order.
        /// </summary>
        void BuildSteps()
        {
            Steps.Clear();
            Add(0, "move", "Look & Move", "Look around with {Look} and walk with {Move}. Step onto the green pad in bay 01.",
                "move_goal", () => PlayerIn("move_goal"));
            Add(0, "sprint", "Sprint", "Hold {Sprint} while moving forward to run. Fast, but LOUD: humans hear sprinting from far away.",
                "bay_sprint", () => sprintTime >= 1.2f);
            // Needs the player grounded on the pad within 4 s of rising above 2.5 m/s. For
            // example, jumping at t=10 and landing at t=11 passes, but standing there still at
            // t=15 does not.
            Add(0, "jump", "Jump", "Press {Jump} to hop up onto the block.",
                "jump_goal", () => PlayerIn("jump_goal") && pc.IsGrounded && Time.time - lastJumpTime < 4f);
            // hoverTime only grows while hovering inside bay_hover, and landing on the goal needs
            // at least 0.35 s of it.
            Add(0, "hover", "Hover", "Jump off the high ledge, then HOLD {Jump} in the air to hover across the gap. Hovering drains energy.",
                "hover_goal", () => PlayerIn("hover_goal") && pc.IsGrounded && hoverTime >= 0.35f);
            Add(0, "crouch", "Crouch & Sneak", "Hold {Crouch} to crouch and crawl under the laser grid. Crouch-walking is almost silent.",
                "crouch_goal", () => PlayerIn("crouch_goal") && crouchedInDuct);
            Add(0, "interact", "Interact", "Walk up to the console and press {Interact}. Same button for puzzles, items, doors and memory wipes.",
                "bay_interact", () => consoleUsed);
            Add(0, "wheel", "Gadget Wheel", "Hold {Wheel}, point at a different gadget and let go to equip it{QuickPick}. Time slows while it's open.",
                "bay_wheel", () => wheelPicked);
            Add(0, "cloak", "Cloak", "Press {Cloak} to turn (almost) invisible. It drains energy and firing most gadgets breaks it.",
                "bay_cloak", () => cloakSeen);
            Add(0, "view", "Camera View", "Press {View} to switch between first and third person (Settings > Gameplay has it too).",
                "bay_view", () => viewToggled);
            // Passes only after the pause menu has been seen and is closed again.
            Add(0, "pause", "Pause Menu", "Press {Pause} to pause, then resume. The pause menu's MAIN MENU leaves the holodeck any time.",
                "bay_pause", () => pauseSeen && !PauseMenu.IsPaused);
            // Blocked while a reset countdown runs, so reaching the core just after being spotted
            // does not count.
            Add(0, "stealth", "Stealth Run", "Reach the data core without the guard spotting you. Stay out of his sight cone, keep to the shadows, don't sprint.",
                "stealth_goal", () => PlayerIn("stealth_goal") && stealthResetTimer <= 0);

            // Both tractor steps share one bay and gadget. The abduct check accepts any abduction
            // in the scene.
            Add(1, "tractor_lift", "Tractor Beam: Abduct", "Hold {Fire} on the holo-cow to lift it, then press {AltFire} to beam it up to the mothership.", "bay_tractor", () => abducted, "tractor");
            Add(1, "tractor_throw", "Tractor Beam: Throw", "Lift a crate with {Fire} and press {AltFire} to THROW it at the target board. Thrown junk distracts humans.", "bay_tractor", () => thrown, "tractor");
            Add(1, "stun", "Stun Ray", "Aim at the dummy and press {Fire} to knock it out. Stunned humans wake up confused.", "bay_stun",
                () => AnyDummy("stun", b => b.State == BrainState.Stunned), "stun");
            Add(1, "hypno", "Hypno Ray", "Hold {Fire} on the dummy to hypnotize it, then aim at the purple circle and press {AltFire} to send it there.", "bay_hypno",
                () => AnyDummy("hypno", b => b.IsHypnotized && FlatDist(b.transform.position, "hypno_goal") < 1.7f), "hypno");
            // Needs any decoy alive anywhere, plus a decoy-bay dummy in Investigate.
            Add(1, "decoy", "Holo Decoy", "Throw a decoy with {Fire} near Gus. He can't resist checking out the noise.", "bay_decoy",
                () => DecoyInstance.ActiveCount > 0 && AnyDummy("decoy", b => b.State == BrainState.Investigate), "decoy");
            Add(1, "shrink", "Shrink Ray", "Zap the dummy with {Fire} to shrink it to action-figure size. Tiny humans can't call anyone.", "bay_shrink",
                () => AnyDummy("shrink", b => b.IsShrunk), "shrink");
            Add(1, "gravity", "Gravity Well", "Throw a mini black hole with {Fire} into the crate pile. It sucks in props AND people.", "bay_gravity",
                () => GravityInBay(), "gravity");
            Add(1, "emp", "EMP Pulse", "Walk near the phone and press {Fire}. Lights and phones die for 30 seconds: nobody can call the police.", "bay_emp",
                () => PhoneDisabled(), "emp");
            // The marker uses warp_goal, while AutoEquip swaps in bay_etherwarp so the gadget is
            // equipped before the pillar is reached.
            Add(1, "etherwarp", "Etherwarp", "Aim at the tall pillar and press {Fire} to warp on top of it. Costs a third of your energy.", "warp_goal",
                () => PlayerIn("warp_goal"), "etherwarp");
            Add(1, "laser", "Disintegrator", "Hold {Fire} on a red crate until it melts. Very loud, very fun.", "bay_laser", () => melted, "laser");
            Add(1, "pistol", "Earthling Pistol", "Shoot 3 targets with {Fire}. {AltFire} reloads. It's the loudest thing you own.", "bay_pistol",
                () => pistolHits >= 3, "pistol");
        }

        /// <summary>
        /// Horizontal distance: the zone centre takes the point's height. A missing zone returns
        /// 999, so the hypno check fails instead of throwing.
        /// </summary>
        static float FlatDist(Vector3 p, string zone)
        {
            TutorialZone z = TutorialZone.Get(zone);
            if (!z) return 999f;
            Vector3 c = z.Center; c.y = p.y;
            return Vector3.Distance(p, c);
        }

        /// <summary>Check an active dummy in a bay (respawned props are found on the next pass).</summary>
        bool AnyDummy(string bay, System.Func<NPCBrain, bool> pred)
        {
            foreach (TutorialDummy d in dummies)
                if (d && d.bay == bay && d.isActiveAndEnabled && d.Brain && pred(d.Brain)) return true;
            return false;
        }

        /// <summary>
        /// The first active dummy in the stealth bay, or null when none is present, for example
        /// while it awaits respawn.
        /// </summary>
        NPCBrain Guard
        {
            get
            {
                foreach (TutorialDummy d in dummies)
                    if (d && d.bay == "stealth" && d.isActiveAndEnabled) return d.Brain;
                return null;
            }
        }

        bool GravityInBay()
        {
            TutorialZone z = TutorialZone.Get("bay_gravity");
            if (!z) return false;
            // Only instances inside bay_gravity whose Rigidbody is kinematic count. A
            // non-kinematic one passing through does not.
            foreach (GravityInstance g in FindObjectsByType<GravityInstance>(FindObjectsSortMode.None))
                if (g && z.Contains(g.transform.position) && g.GetComponent<Rigidbody>() && g.GetComponent<Rigidbody>().isKinematic)
                    return true;
            return false;
        }

        bool PhoneDisabled()
        {
            TutorialZone z = TutorialZone.Get("bay_emp");
            if (!z) return false;
            foreach (PhoneSpot p in PhoneSpot.All)
                if (p && p.Disabled && z.Contains(p.transform.position + Vector3.up * 0.5f)) return true;
            return false;
        }

        void Add(int section, string id, string title, string howTo, string zone, System.Func<bool> check, string gadget = null)
        {
            // The gadget is null for basic steps, and AutoEquip skips those.
            Steps.Add(new TutorialStep { section = section, id = id, title = title, howTo = howTo, zone = zone, check = check, gadget = gadget });
        }

        bool PlayerIn(string zone)
        {
            TutorialZone z = TutorialZone.Get(zone);
            // Probes 0.3 m above the player's pivot. False when the zone is missing or the player
            // is gone.
            return z && pc && z.Contains(pc.transform.position + Vector3.up * 0.3f);
        }

        // ------------------------------------------------------------------

        void Update()
        {
            // Nothing runs until Start has spawned the player.
            if (pc == null) return;
            float dt = Time.deltaTime;

            // Dummies get destroyed by laser/gravity/thrown; respawning ones land later, and the
            // didactic lines follow them, so the list is refreshed every 0.4s.
            dummyScan -= Time.unscaledDeltaTime;
            // Uses unscaled time, so the rescan keeps its pace when the time scale is lowered.
            if (dummyScan <= 0f)
            {
                dummyScan = 0.4f;
                dummies.Clear();
                dummies.AddRange(FindObjectsByType<TutorialDummy>(FindObjectsSortMode.None));
            }

            // Tracking runs before the step checks, so flags set this frame can complete a step in
            // the same frame.
            TrackControls(dt);
            TrackStealth(dt);
            TrackPit();
            AutoEquip();
            // Respawn timers also use unscaled time.
            Respawns(Time.unscaledDeltaTime);

            bool any = false;
            foreach (TutorialStep s in Steps)
            {
                // Finished steps and steps without a check are skipped.
                if (s.Done || s.check == null) continue;
                if (!s.check()) continue;
                s.Done = true;
                s.doneAt = Time.time;
                any = true;
                AudioManager.PlayStinger("stinger_objective", 0.6f);
                PlayerHUD.Instance?.ShowToast(s.title.ToUpper() + "  -  DONE!");
                if (panel) panel.Flash();
            }
            // Several steps can finish in one frame, each with its own toast, while Current and
            // the marker update once.
            if (any) UpdateCurrent();
            TrackExit(Time.unscaledDeltaTime);
        }

        /// <summary>Watches for wheel / sprint / jump / hover / crouch / cloak / view / pause.</summary>
        void TrackControls(float dt)
        {
            // Without a WeaponSystem, all control tracking is skipped, sprint and jump included.
            if (!ws) return;

            // Wheel: Current alone is not enough (a long quick-swap mode could dodge the step).
            if (ws.WheelOpen && beforeWheel == null) beforeWheel = ws.Current;   // first frame of the hold
            if (wheelPickedPending)
            {
                wheelPickedPending = false;
                // Counts only if the weapon differs from the one held when the wheel opened.
                // Either way the baseline is cleared for the next open.
                if (beforeWheel != null && ws.Current != beforeWheel) wheelPicked = true;
                beforeWheel = null;
            }

            // Grounded sprinting above 4.5 m/s adds up across separate runs, so two 0.6 s dashes
            // reach the 1.2 s goal.
            if (pc.IsSprinting && pc.IsGrounded && pc.HorizontalSpeed > 4.5f) sprintTime += dt;
            // Refreshed every airborne frame while rising fast, so the jump window is measured
            // from the last rising moment.
            if (!pc.IsGrounded && pc.Velocity.y > 2.5f) lastJumpTime = Time.time;

            if (pc.IsHovering && PlayerIn("bay_hover")) hoverTime += dt;
            if (pc.IsCrouching && PlayerIn("crouch_duct")) crouchedInDuct = true;

            if (cloak && cloak.IsActive) cloakSeen = true;
            // Any difference from the starting mode counts, in either direction.
            if (CameraMode.Instance && CameraMode.Instance.ThirdPerson != initialThird) viewToggled = true;
            if (PauseMenu.IsPaused) pauseSeen = true;
        }

        /// <summary>The guard spots you -> the simulation snaps back after a beat.</summary>
        void TrackStealth(float dt)
        {
            NPCBrain g = Guard;
            // While counting down, spotting checks pause. The reset fires on the frame the timer
            // crosses zero.
            if (stealthResetTimer > 0f)
            {
                stealthResetTimer -= dt;
                if (stealthResetTimer <= 0f) ResetStealth();
                return;
            }
            if (!g) return;
            BrainState s = g.State;
            NPCPerception per = g.GetComponent<NPCPerception>();
            // Alerted, calling the police, cowering or perception-alerted all count as spotted.
            if (s == BrainState.Alerted || s == BrainState.CallingPolice || s == BrainState.Cower
                || (per && per.State == AwarenessState.Alerted))
            {
                StealthResets++;
                // Counts down with scaled delta time, unlike the respawn timers.
                stealthResetTimer = 3.2f;
                PlayerHUD.Instance?.SetBanner("SPOTTED! SIMULATION RESETTING...", new Color(0.55f, 0.08f, 0.08f, 0.9f));
                PlayerHUD.Instance?.ShowToast("He's running for the phone! On a mission the police would be on their way.");
                AudioManager.PlayStinger("stinger_spotted", 0.7f);
            }
        }

        void ResetStealth()
        {
            PlayerHUD.Instance?.SetBanner(null);
            // Rebuilds every tracked prop of the stealth bay, the guard included, from its
            // snapshot.
            foreach (Tracked t in tracked)
                if (t.bay == "stealth") Respawn(t);
            // Re-enables every phone in the scene, not only the stealth bay's.
            foreach (PhoneSpot p in PhoneSpot.All)
                if (p) p.Disabled = false;

            TutorialZone room = TutorialZone.Get("stealth_room");
            TutorialZone start = TutorialZone.Get("stealth_start");
            // The player is sent back to the start only if still inside the stealth room.
            if (room && start && room.Contains(pc.transform.position + Vector3.up * 0.3f))
                pc.Teleport(start.Floor + Vector3.up * 0.05f, start.transform.eulerAngles.y);

            PlayerHUD.Instance?.ShowToast(TutorialText.Format(
                "Try again: crouch ({Crouch}) in the shadows and stay behind cover. Pro tip: you can also stun him."));
        }

        /// <summary>You jumped into the pit: back to the ledge.</summary>
        void TrackPit()
        {
            // Triggers only on landing in the pit. Falling through it does not.
            if (!PlayerIn("hover_pit") || !pc.IsGrounded) return;
            TutorialZone start = TutorialZone.Get("hover_start");
            if (!start) return;
            pc.Teleport(start.Floor + Vector3.up * 0.05f, start.transform.eulerAngles.y);
            AudioManager.Play2D("beam_arrive", 0.6f, 0.03f);
            PlayerHUD.Instance?.ShowToast(TutorialText.Format("Splat! (Simulated.) Jump off, then HOLD {Jump} to hover across."));
        }

        void AutoEquip()
        {
            if (!ws) return;
            foreach (TutorialStep s in Steps)
            {
                if (s.gadget == null) continue;
                // For etherwarp the bay zone is used instead of the goal pillar, as noted in
                // BuildSteps.
                string zone = s.id == "etherwarp" ? "bay_etherwarp" : s.zone;
                bool inside = PlayerIn(zone);
                // HashSet.Add returns false when the zone is already present, so the equip happens
                // once per entry. Steps sharing a zone, like the two tractor steps, trigger it
                // once.
                if (inside && insideBays.Add(zone))
                {
                    WeaponBase w = ws.Get(s.gadget);
                    // Skipped if the gadget is already held or the wheel is open. The entry is
                    // still recorded, so it does not retry until the player leaves and re-enters.
                    if (w && ws.Current != w && !ws.WheelOpen)
                    {
                        ws.Equip(w);
                        PlayerHUD.Instance?.ShowToast($"{w.DisplayName} equipped");
                    }
                }
                else if (!inside) insideBays.Remove(zone);
            }
        }

        void TrackExit(float dt)
        {
            if (Leaving) return;
            // The timer only grows while the player has input focus, so menus over the pad stop
            // it.
            if (PlayerIn("exit") && InputFocus.PlayerHasFocus)
            {
                exitTimer += dt;
                // Whole seconds left, rounded up. With exitHold 1.6 and exitTimer 0.5, 1.1 remains
                // and the banner shows 2.
                int left = Mathf.CeilToInt(Mathf.Max(0, exitHold - exitTimer));
                PlayerHUD.Instance?.SetBanner($"LEAVING THE HOLODECK... {left}", new Color(0.05f, 0.35f, 0.45f, 0.9f));
                if (exitTimer >= exitHold) Leave();
            }
            else if (exitTimer > 0f)
            {
                exitTimer = 0f;
                // Clears the banner only when the stealth-reset banner is not showing.
                if (stealthResetTimer <= 0f) PlayerHUD.Instance?.SetBanner(null);
            }
        }

        public void Leave()
        {
            // Guarded so the pad and the pause menu cannot load the scene twice. TrackExit also
            // stops once Leaving is set.
            if (Leaving) return;
            Leaving = true;
            PlayerHUD.Instance?.SetBanner(null);
            AudioManager.Play2D("beam_start", 0.7f, 0.03f);
            GameManager.Instance.LoadScene("Title", new Color(0.45f, 0.95f, 1f), 0.8f);
        }

        void UpdateCurrent()
        {
            // The first unfinished step in list order, or null when all are done.
            Current = Steps.Find(s => !s.Done);
            // IsComplete latches, so the victory card plays once. An empty step list never
            // completes.
            if (Current == null && !IsComplete && Steps.Count > 0)
            {
                IsComplete = true;
                AudioManager.PlayStinger("stinger_victory", 0.8f);
                ShowCard("HOLODECK", "Training Complete", "Every station passed. Step on the EXIT pad to return to the title screen.", 4.5f);
            }

            if (waypoint)
            {
                // With no step left, the marker moves to the exit pad.
                TutorialZone z = TutorialZone.Get(Current != null ? Current.zone : "exit");
                if (z) waypoint.transform.position = z.Floor;
                waypoint.label = Current != null ? Current.title.ToUpper() : "EXIT";
            }
            if (panel) panel.Refresh();
        }

        TitleCard card;

        void ShowCard(string kicker, string title, string sub, float seconds)
        {
            // A newer card replaces any card still showing.
            if (card) Destroy(card.gameObject);
            card = TitleCard.Show(kicker, title, sub);
            StartCoroutine(HideCard(card, seconds));
        }

        IEnumerator HideCard(TitleCard c, float seconds)
        {
            // Realtime wait, so pausing or slowed time does not stretch the card. The null check
            // covers a card already destroyed by a newer ShowCard.
            yield return new WaitForSecondsRealtime(seconds);
            if (c) c.Hide();
        }

        // ------------------------------------------------------------------
        //  HOLODECK RESPAWN.
        //  Used-up props and dummies are rebuilt from their snapshot after a delay.
        //  Destroyable props (crates, doors, boards) come back fresh.
        // ------------------------------------------------------------------

        void Respawns(float dt)
        {
            respawnTick -= dt;
            // Full used-up checks run every 0.25 s. In between, only missing props are detected.
            bool scan = respawnTick <= 0f;
            if (scan) respawnTick = 0.25f;

            foreach (Tracked t in tracked)
            {
                bool missing = !t.current || !t.current.activeInHierarchy;
                if (scan) t.needs = missing || UsedUp(t);
                else if (missing) t.needs = true;      // destroyed between scans: start the timer now

                // The timer resets whenever the prop is fine, so delay measures an unbroken
                // stretch of need.
                if (!t.needs) { t.timer = 0f; continue; }
                // A laser-bay prop that vanished is taken as melted.
                if (t.bay == "laser" && missing) melted = true;

                t.timer += dt;
                if (t.timer >= t.delay) Respawn(t);
            }
        }

        bool UsedUp(Tracked t)
        {
            GameObject g = t.current;
            // Anything below y -6 counts as lost in the pit.
            if (g.transform.position.y < -6f) return true;            // thrown into the pit
            float d = (g.transform.position - t.pos).magnitude;

            NPCBrain b = g.GetComponent<NPCBrain>();
            if (b)
            {
                if (b.KnockedOut) return true;
                // Wandered off while not being carried, falling or hypnotized = used up
                bool busy = b.State == BrainState.Carried || b.State == BrainState.Falling || b.IsHypnotized;
                // For example, with wander 2 a dummy that strolls 3 m from its spawn is used up,
                // but not while carried, falling or hypnotized.
                return d > t.wander && !busy;
            }
            // Crates stacked on walls hang in mid-air: that is part of the scene, not a mess
            Rigidbody rb = g.GetComponent<Rigidbody>();
            // Non-gravity, non-kinematic bodies are treated as wall-mounted scenery and are never
            // marked used up for distance.
            bool floating = rb && !rb.useGravity && !rb.isKinematic;
            return d > t.wander && !floating;
        }

        void Respawn(Tracked t)
        {
            // The old instance is destroyed first, so the prop is never duplicated.
            if (t.current) Destroy(t.current);
            GameObject g = Instantiate(t.template, t.parent);
            g.name = t.template.name;
            g.transform.SetPositionAndRotation(t.pos, t.rot);
            // The clone is parented outside the inactive template root, and activating it lets its
            // scripts start fresh.
            g.SetActive(true);
            t.current = g;
            t.timer = 0f;
            t.needs = false;

            Light l = new GameObject("RespawnFlash").AddComponent<Light>();
            l.transform.position = t.pos + Vector3.up;
            l.color = new Color(0.4f, 0.9f, 1f);
            l.range = 4;
            l.intensity = 3;
            Destroy(l.gameObject, 0.25f);
            AudioManager.Play("beam_arrive", t.pos, 0.45f, 0.05f, 18f);
            // Forces a dummy rescan on the next Update, so a respawned dummy is found right away.
            dummyScan = 0f;
        }
    }
}
