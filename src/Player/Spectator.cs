using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Boss;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Missions.Endless;
using AlienGame.Missions.Planets;
using AlienGame.Net;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace AlienGame.Player
{
    /// <summary>While the local player is down in a multiplayer fight, moves their camera off the body
    /// to orbit a teammate, preferring one still standing, and shows a banner naming who is watched.
    /// It only runs where a health lane exists at all.</summary>
    [DefaultExecutionOrder(10000)]
    public class Spectator : MonoBehaviour
    {
        // Time after going down before the camera leaves the body.
        public const float EnterDelay = 1.2f;

        public static Spectator Instance { get; private set; }
        public static bool Active => Instance && Instance.spectating;

        /// <summary>True where the scene has a health lane: a planet, a boss arena or endless mode.</summary>
        public static bool HealthInUse =>
            PlanetEnvironment.Instance || BossArena.Instance || EndlessDirector.Instance;

        public NetPlayer Target { get; private set; }
        /// <summary>Times the camera has moved to a different player.</summary>
        public int Switches { get; private set; }

        PlayerController pc;
        PlayerHealth health;
        Camera cam;
        Camera handsCam;
        bool spectating;
        float yaw, pitch = 14f, distance = 4.2f;
        float blend;                 // 0..1, how far the camera has eased from the body to its orbit
        Vector3 smoothedPos;
        Canvas canvas;
        Text bannerText;
        Image bannerBg;
        NetPlayer shownTarget;
        bool shownPad;
        float deadSince = -1f;

        // Scenery the spectator camera must not end up inside. Rebuilt each time spectating begins.
        readonly List<Bounds> blockers = new List<Bounds>();
        readonly List<Bounds> nearby = new List<Bounds>();
        float nearbyAt;
        float targetDownSince = -1f;

        void Awake()
        {
            // The last Awake wins if several exist.
            Instance = this;
            pc = GetComponent<PlayerController>();
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Returns the camera to the body if the component is switched off mid-spectate.
        /// </summary>
        void OnDisable() { if (spectating) Stop(); deadSince = -1f; }

        /// <summary>True while this player should hand their camera to someone else.</summary>
        bool Wanted()
        {
            if (!Net.Net.IsMultiplayer || !pc) return false;
            if (!health) health = GetComponent<PlayerHealth>();
            if (!health || !health.Dead || !HealthInUse)
            {
                deadSince = -1f;
                return false;
            }
            // Stamped on the first dead frame and cleared while alive, so every downing restarts
            // the delay.
            if (deadSince < 0f) deadSince = Time.time;

            // Nothing to watch once the mission has ended or the HUD is hidden.
            var mc = MissionController.Instance;
            if (mc && mc.Ended) return false;
            var hud = PlayerHUD.Instance;
            if (hud && hud.Hidden) return false;

            // The delay only gates entry. Once spectating, this check never pushes the camera back
            // to the body.
            if (Time.time - deadSince < EnterDelay && !spectating) return false;

            // Spectating is wanted only if someone is watchable. Otherwise the camera stays on the
            // body.
            var p = Pick(null, 1, true);
            return p || Pick(null, 1, false);
        }

        static bool Watchable(NetPlayer p)
        {
            // The owner is excluded, so the local player is never a target.
            return p && p.IsSpawned && !p.IsOwner && p.Avatar
                && p.Avatar.gameObject.activeInHierarchy;
        }

        /// <summary>Next watchable player from <paramref name="from"/> in direction <paramref name="dir"/>
        /// (1 or -1). <paramref name="livingOnly"/> first looks for someone still standing; if that comes
        /// up with nobody, the caller retries without it so an all-down team still has something to
        /// rest on.</summary>
        static NetPlayer Pick(NetPlayer from, int dir, bool livingOnly)
        {
            var all = Net.Net.Players;
            int n = all.Count;
            if (n == 0) return null;
            // With no starting player, a forward walk begins at index 0 and a backward walk at the
            // last index. A starting player not in the list gets IndexOf's -1 and is treated like
            // that forward case.
            int start = from ? all.IndexOf(from) : (dir > 0 ? -1 : 0);
            for (int step = 1; step <= n; step++)
            {
                // Wraps either way round the list: with 3 players, start -1 and dir 1 gives index
                // 0 first, and start 0 and dir -1 gives ((0 - 1) % 3 + 3) % 3 = 2.
                int i = ((start + dir * step) % n + n) % n;
                var p = all[i];
                if (!Watchable(p)) continue;
                if (livingOnly && p.IsDown) continue;
                // The current player only comes back on the final step, after everyone else is
                // rejected, so Cycle with nobody else to watch changes nothing.
                if (p == from && step < n) continue;
                return p;
            }
            return null;
        }

        void LateUpdate()
        {
            bool want = Wanted();
            if (want && !spectating) Begin();
            else if (!want && spectating) Stop();
            if (!spectating) { ShowBanner(false); return; }
            Tick();
        }

        void Begin()
        {
            cam = pc.mainCamera;
            // Without a main camera, spectating stays off and Begin is tried again next
            // LateUpdate.
            if (!cam) return;
            var hc = cam.transform.Find("HandsCamera");
            handsCam = hc ? hc.GetComponent<Camera>() : null;
            spectating = true;
            blend = 0f;
            CacheBlockers();
            // Easing starts from where the body's camera is now.
            smoothedPos = cam.transform.position;
            SetTarget(Pick(null, 1, true) ?? Pick(null, 1, false), snapYaw: true);
            // Push the local health state out right away.
            Net.Net.LocalPlayer?.PublishHealthNow();
        }

        void Stop()
        {
            spectating = false;
            Target = null;
            targetDownSince = -1f;
            if (cam)
            {
                cam.transform.localPosition = Vector3.zero;
                cam.transform.localRotation = Quaternion.identity;
            }
            if (handsCam)
                handsCam.enabled = !CameraMode.Instance || !CameraMode.Instance.ThirdPerson;
            ShowBanner(false);
            Net.Net.LocalPlayer?.PublishHealthNow();
        }

        void SetTarget(NetPlayer p, bool snapYaw)
        {
            if (!p) return;
            // Counts the first target after entering as a switch too.
            if (p != Target) Switches++;
            Target = p;
            // Each new target gets its own 1.5 s before being dropped for being down.
            targetDownSince = -1f;
            if (snapYaw)
            {
                yaw = p.transform.eulerAngles.y;
                pitch = 14f;
            }
            // Every switch replays the eased entry rather than snapping.
            blend = 0f;
        }

        public void Cycle(int dir)
        {
            if (!spectating) return;
            var p = Pick(Target, dir, true) ?? Pick(Target, dir, false);
            if (p && p != Target)
            {
                SetTarget(p, snapYaw: true);
                AudioManager.PlayUI("ui_tick", 0.5f);
            }
        }

        // ---- camera ---------------------------------------------------------

        void CacheBlockers()
        {
            blockers.Clear();
            foreach (var r in FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                // Renderers whose layer bit is set in this mask are never blockers.
                if (((1 << r.gameObject.layer) & 30468) != 0) continue;
                var m = r.sharedMaterial;
                if (!m || m.renderQueue >= 2500) continue;     // transparent materials
                var b = r.bounds;
                float d = b.size.magnitude;
                // Only bounds with a diagonal between 1.5 m and 60 m count.
                if (d < 1.5f || d > 60f) continue;
                blockers.Add(b);
            }
            // -1 forces RefreshNearby to rebuild on the next tick.
            nearbyAt = -1f;
        }

        /// <summary>The blockers close to the camera, refreshed a few times a second: the orbit walk
        /// tests a point at every step and re-reading the full list that often would be wasteful.</summary>
        void RefreshNearby(Vector3 pivot)
        {
            if (Time.unscaledTime < nearbyAt) return;
            nearbyAt = Time.unscaledTime + 0.25f;
            nearby.Clear();
            // Squared radius: at the default distance 4.2 this is 6.2² = 38.44. Boxes holding the
            // pivot are skipped, otherwise every camera spot around the target would test as
            // inside.
            float near2 = (distance + 2f) * (distance + 2f);
            for (int i = 0; i < blockers.Count; i++)
            {
                var b = blockers[i];
                if (b.SqrDistance(pivot) > near2 || b.Contains(pivot)) continue;
                nearby.Add(b);
            }
        }

        bool InsideScenery(Vector3 p, Vector3 pivot)
        {
            for (int i = 0; i < nearby.Count; i++)
            {
                var b = nearby[i];
                // 0.3 m of cushion keeps the moving camera from scraping a wall exactly.
                b.Expand(0.3f);
                if (b.Contains(p)) return true;
            }
            return false;
        }

        /// <summary>Rotate the orbit by the given angles, keeping pitch within its range.</summary>
        public void Orbit(float dYaw, float dPitch)
        {
            yaw += dYaw;
            pitch = Mathf.Clamp(pitch + dPitch, -25f, 70f);
        }

        /// <summary>
        /// Null whenever the banner is hidden.
        /// </summary>
        public string BannerText => canvas && canvas.enabled && bannerText ? bannerText.text : null;

        void Tick()
        {
            float dt = Time.unscaledDeltaTime;

            // A target can vanish between LateUpdates. And a target who stays down must not keep
            // the camera while someone else is still standing.
            if (!Watchable(Target))
            {
                // SetTarget ignores null, so with nobody watchable the old Target is kept.
                SetTarget(Pick(Target, 1, true) ?? Pick(Target, 1, false), snapYaw: true);
            }
            else if (Target.IsDown)
            {
                if (targetDownSince < 0f) targetDownSince = Time.time;
                // After a moment, move on to a player who is still standing.
                var next = Pick(Target, 1, livingOnly: true);
                // Leaves a downed target only when someone standing exists. Otherwise it stays on
                // them.
                if (next && Time.time - targetDownSince > 1.5f) SetTarget(next, snapYaw: true);
            }
            else targetDownSince = -1f;
            if (!Target) return;

            HandleInput(dt);

            var pivot = Target.transform.position + Vector3.up * 1.55f;
            var q = Quaternion.Euler(pitch, yaw, 0f);
            var from = q * Vector3.back;

            // Pull in against scenery: a camera buried in a wall is worse than a close one.
            float d = distance;
            // The hit is backed off by 0.1 m and never closer than 0.6 m.
            if (Physics.SphereCast(pivot, 0.25f, from, out var hit, distance,
                                   Layers.SightBlockers, QueryTriggerInteraction.Ignore))
                d = Mathf.Max(0.6f, hit.distance - 0.1f);

            // Shrink inside scenery: a spot within prop geometry reads as a renderer fault.
            RefreshNearby(pivot);
            // Six shrinks of ×0.72 take 4.2 down through 3.02, 2.18, 1.57, 1.13 and 0.81 to the
            // 0.8 floor. A sphere-cast result already at or below 0.8 skips the loop.
            for (int tries = 0; tries < 6 && d > 0.8f && InsideScenery(pivot + from * d, pivot); tries++)
                d = Mathf.Max(0.8f, d * 0.72f);

            var hopeful = pivot + from * d;
            hopeful += q * Vector3.right * 0.35f;       // over-the-shoulder, not pure orbit

            // Blend runs from 0 to 1 in 0.4 s of unscaled time.
            blend = Mathf.MoveTowards(blend, 1f, dt * 2.5f);
            // Entering: settle quickly and smoothly off the body. Orbiting: a touch of lag so
            // re-targeting and stick wobble do not make the view jump.
            float k = blend < 1f ? Mathf.SmoothStep(0f, 1f, blend) : 1f - Mathf.Exp(-dt * 18f);
            smoothedPos = Vector3.Lerp(smoothedPos, hopeful, k);

            cam.transform.SetPositionAndRotation(smoothedPos,
                Quaternion.LookRotation(pivot + q * Vector3.right * 0.35f - smoothedPos));

            // Everything but layer 10.
            cam.cullingMask = ~(1 << Layers.FPHands);
            if (handsCam) handsCam.enabled = false;

            ShowBanner(true);
        }

        void HandleInput(float dt)
        {
            // With the cursor free, for example in a menu, the view neither turns nor switches.
            if (Cursor.lockState != CursorLockMode.Locked) return;
            int cycle = 0;

            var m = Mouse.current;
            var k = Keyboard.current;
            var gp = Gamepad.current;

            if (m != null)
            {
                if (m.leftButton.wasPressedThisFrame) cycle = 1;
                else if (m.rightButton.wasPressedThisFrame) cycle = -1;

                var delta = m.delta.ReadValue();
                // 0.08 degrees per mouse count.
                yaw += delta.x * 0.08f;
                pitch -= delta.y * 0.08f;

                float scroll = m.scroll.ReadValue().y;
                if (Mathf.Abs(scroll) > 0.01f)
                    distance = Mathf.Clamp(distance - Mathf.Sign(scroll) * 0.5f, 2.2f, 8f);
            }

            if (k != null)
            {
                if (k.rightArrowKey.wasPressedThisFrame || k.dKey.wasPressedThisFrame || k.eKey.wasPressedThisFrame) cycle = 1;
                else if (k.leftArrowKey.wasPressedThisFrame || k.aKey.wasPressedThisFrame || k.qKey.wasPressedThisFrame) cycle = -1;
            }

            // Checked last, so a gamepad press overrides keyboard and mouse presses in the same
            // frame.
            if (gp != null)
            {
                // LB/RB and the triggers carry no look axis, so they are safe to alias with stick aim.
                if (gp.rightShoulder.wasPressedThisFrame || gp.rightTrigger.wasPressedThisFrame || gp.dpad.right.wasPressedThisFrame)
                    cycle = 1;
                else if (gp.leftShoulder.wasPressedThisFrame || gp.leftTrigger.wasPressedThisFrame || gp.dpad.left.wasPressedThisFrame)
                    cycle = -1;

                var stick = gp.rightStick.ReadValue();
                if (stick.sqrMagnitude > 0.02f)
                {
                    // Full deflection turns 150°/s in yaw and 100°/s in pitch. The 0.02 threshold
                    // ignores a stick under about 0.14.
                    yaw += stick.x * 150f * dt;
                    pitch -= stick.y * 100f * dt;
                }
            }

            // Same pitch range as Orbit.
            pitch = Mathf.Clamp(pitch, -25f, 70f);
            if (cycle != 0) Cycle(cycle);
        }

        // ---- banner ---------------------------------------------------------

        void ShowBanner(bool on)
        {
            if (!on)
            {
                if (canvas) canvas.enabled = false;
                return;
            }
            if (!canvas) BuildBanner();
            canvas.enabled = true;

            bool pad = InputHints.UsingGamepad;
            // The text is rebuilt only when the target or the input device changes.
            if (Target == shownTarget && pad == shownPad) return;
            shownTarget = Target;
            shownPad = pad;

            // The watched player's own skin colour, lightened for legibility.
            var col = Target ? Color.Lerp(Target.SkinColor.Value, Color.white, 0.35f) : Color.white;
            string who = Target ? Target.PlayerName.Value.ToString() : "?";
            string hint = pad ? "<color=#E0E0FF>[LB / RB]</color>" : "<color=#7CFF8A>[<- / ->]</color>";
            bannerText.text = "SPECTATING <color=#" + ColorUtility.ToHtmlStringRGB(col) + ">" + who
                + "</color>   <size=22>" + hint + " switch</size>";
        }

        void BuildBanner()
        {
            canvas = UIFactory.CreateCanvas("SpectateCanvas", 11, transform);
            var gr = canvas.GetComponent<GraphicRaycaster>();
            // Keeps the banner from catching clicks.
            if (gr) gr.enabled = false;

            bannerBg = UIFactory.Image("SpectateBg", canvas.transform,
                new Color(0.04f, 0.03f, 0.1f, 0.72f), UIFactory.RoundSprite, true);
            // Near the bottom of the screen.
            UIFactory.Place(bannerBg.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 290f),
                new Vector2(720f, 52f), new Vector2(0.5f, 0f));
            bannerBg.raycastTarget = false;

            bannerText = UIFactory.Text("Spectate", bannerBg.transform, "", 28, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Stretch(bannerText.rectTransform, 4f);
            bannerText.fontStyle = FontStyle.Bold;
            bannerText.raycastTarget = false;
        }
    }
}
