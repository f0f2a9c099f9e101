/*
 * Lets the player grab an IBeamable and hold it in front of the camera while energy drains. The
 * player can then drop it, throw it, or beam it up if it has an Abductable. FireDown starts a
 * hold. Tick keeps the hold alive by charging energy scaled by mass and sending the hold target,
 * directly on the server and as throttled network calls on clients. FireUp, AltFireDown, Cancel
 * and OnUnequip end the hold, and every end passes through ReleaseInternal. ReleaseInternal resets
 * speed, visuals, audio and hand pose and restarts the cooldown; Drop also sends BeamEnd with a
 * release velocity.
 */
using UnityEngine;

namespace AlienGame.Weapons
{
    public class TractorBeam : WeaponBase
    {
        public float range = 12f;
        public float drainPerSecond = 6f;
        public float throwSpeed = 13f;

        /// <summary>
        /// A non-null value means the player is carrying something; Tick, FireDown, AltFireDown,
        /// Scroll, Cancel and FireUp all branch on it.
        /// </summary>
        IBeamable held;
        /// <summary>
        /// Distance ahead of the camera at which the held object is kept; it is set on grab and
        /// changed by Scroll.
        /// </summary>
        float holdDistance = 3f;

        LineRenderer beamLine;
        Light beamLight;
        AudioSource hum;
        string aimHint;
        Abductable heldAbductable;
        /// <summary>
        /// Countdown that limits client BeamHold sends to one every 0.05 seconds.
        /// </summary>
        float holdSend;

        public override string Id => "tractor";
        public override string DisplayName => "Tractor Beam";
        public override string Description => "Hold to lift. Right-click to beam specimens up, or throw props as distractions.";
        public override Color Color => new(0.4f, 1f, 0.55f);
        public override string Icon => "TB";
        public override float Cooldown => 0.3f;
        public override string AimHint => aimHint;

        public bool IsCarrying => held != null;

        public override void Init(Player.PlayerController controller, Camera camera, Player.FirstPersonHands h)
        {
            base.Init(controller, camera, h);
            var go = new GameObject("TractorBeamFX");
            go.transform.SetParent(transform, false);
            beamLine = go.AddComponent<LineRenderer>();
            beamLine.positionCount = 12;
            beamLine.widthCurve = new AnimationCurve(new Keyframe(0f, 0.05f), new Keyframe(1f, 0.5f));
            var mat = Core.MaterialLibrary.BeamInstance(new Color(0.4f, 2.0f, 0.9f, 0.6f), 6f, -3f, 1f);
            mat.SetFloat("_UVAxis", 1); mat.SetFloat("_VerticalFade", 0);
            beamLine.sharedMaterial = mat;
            beamLine.textureMode = LineTextureMode.Stretch;
            beamLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            beamLine.enabled = false;
            beamLight = new GameObject("BeamLight").AddComponent<Light>();
            beamLight.transform.SetParent(go.transform);
            beamLight.type = LightType.Point;
            beamLight.color = new Color(0.4f, 1f, 0.6f);
            beamLight.range = 4f;
            beamLight.intensity = 0f;
            hum = Audio.AudioManager.CreateLoop("beam_loop", transform, 0.4f);
        }

        public override void Tick(float dt)
        {
            aimHint = null;
            if (held == null && IsEquipped)
            {
                var t = AimFor<IBeamable>(range, 0.25f, out _);
                if (t != null && t.CanBeam)
                    aimHint = t.transform.GetComponent<Abductable>() ? "Grab specimen" : "Lift";
            }
            if (held != null)
            {
                // Casting to UnityEngine.Object uses Unity's overloaded equality, so a destroyed
                // object counts as gone and is dropped with zero velocity.
                if (held as Object == null || !held.CanBeam) { Drop(Vector3.zero); return; }
                // Drain per second is drainPerSecond times the square root of mass, floored at 1.
                // For mass 16 that is 6 × 4 = 24 per second, and running dry drops the object.
                if (!energy.TrySpend(drainPerSecond * Mathf.Sqrt(Mathf.Max(1f, held.BeamMass)) * dt)) { Drop(Vector3.zero); return; }
                var holdTarget = cam.transform.position + cam.transform.forward * holdDistance;
                holdSend -= dt;
                // The server moves the object itself every frame. A client sends at most one
                // request per 0.05 s, and each request carries only that frame's dt.
                if (Net.Net.IsServer) held.BeamTick(holdTarget, dt);
                else if (holdSend <= 0f) { holdSend = 0.05f; Net.GameActions.BeamHold(held, holdTarget, dt); }
                UpdateBeamVisual(held.transform.position);
                aimHint = heldAbductable ? Core.InputHints.Label(Core.HintAction.AltFire) + ": Beam up!" : Core.InputHints.Label(Core.HintAction.AltFire) + ": Throw";
            }
        }

        public override void FireDown()
        {
            // No new grab while already carrying or during the 0.3 s cooldown.
            if (held != null || !Ready) return;
            var t = AimFor<IBeamable>(range, 0.25f, out var hit);
            if (t == null || !t.CanBeam) { Audio.AudioManager.PlayUI("ui_deny", 0.3f); return; }
            // The 3-energy grab fee is charged only after the target is valid; Spend plays the
            // deny sound if energy is short.
            if (!Spend(3f)) return;
            held = t;
            heldAbductable = t.transform.GetComponent<Abductable>();
            // Starting hold distance is clamped to 2–5, so an object grabbed at 8 m is pulled in
            // to 5 m.
            holdDistance = Mathf.Clamp(Vector3.Distance(cam.transform.position, t.transform.position), 2f, 5f);
            Net.GameActions.BeamStart(t);
            SetNetBeamTarget(t);
            // Heavier loads slow the player. Mass 30 gives 1.1 − 0.3 = 0.8, mass 5 gives 1.05
            // clamped to 1, and mass 60 or more bottoms out at 0.5.
            pc.SpeedMultiplier = Mathf.Clamp(1.1f - t.BeamMass * 0.01f, 0.5f, 1f);
            hands.SetLeftPose(Player.FirstPersonHands.LeftPose.Beam);
            beamLine.enabled = true;
            if (hum && hum.clip) hum.Play();
            Audio.AudioManager.Play2D("beam_start", 0.6f, 0.03f);
        }

        public override void FireUp()
        {
            // Releasing fire hands on half the player's velocity, so a dropped object keeps some
            // of the player's motion.
            if (held != null) Drop(pc.Velocity * 0.5f);
        }

        public override void AltFireDown()
        {
            if (held == null) return;
            if (heldAbductable != null)
            {
                // If energy is short for the abduction, the object stays held.
                if (!Spend(heldAbductable.energyCost)) return;
                // Copies are kept because ReleaseInternal clears both fields before BeamAbduct
                // needs them.
                var a = heldAbductable; var b = held;
                ReleaseInternal();
                Net.GameActions.BeamAbduct(b, a);
                hands.AddRecoil(new Vector3(0, 0.01f, -0.04f), 0.4f);
            }
            else
            {
                // Throw speed falls with the square root of mass, plus a fixed 2 upward. At mass 4
                // with throwSpeed 13 that is 6.5 forward.
                Drop(cam.transform.forward * throwSpeed / Mathf.Sqrt(Mathf.Max(1f, held.BeamMass)) + Vector3.up * 2f);
                hands.AddRecoil(new Vector3(0, 0f, -0.05f), 0.6f);
                Audio.AudioManager.Play2D("throw", 0.6f, 0.03f);
            }
        }

        public override void Scroll(float delta)
        {
            // Each scroll step moves 0.4 whatever its size, clamped to 1.6–7, a wider range than
            // the 2–5 used at grab time.
            if (held != null) holdDistance = Mathf.Clamp(holdDistance + Mathf.Sign(delta) * 0.4f, 1.6f, 7f);
        }

        public override void Cancel()
        {
            if (held != null) Drop(Vector3.zero);
        }

        public override void OnUnequip()
        {
            // Switching away must not leave an object hanging, so any held object is dropped
            // first.
            Cancel();
            base.OnUnequip();
        }

        void Drop(Vector3 velocity)
        {
            var h = held;
            ReleaseInternal();
            // BeamEnd is only sent if the held object still exists.
            if (h as Object) Net.GameActions.BeamEnd(h, velocity);
        }

        void ReleaseInternal()
        {
            held = null;
            heldAbductable = null;
            // Clears the networked beam target so other clients stop drawing this player's beam.
            SetNetBeamTarget(null);
            pc.SpeedMultiplier = 1f;
            beamLine.enabled = false;
            beamLight.intensity = 0f;
            if (hum) hum.Stop();
            hands.SetLeftPose(Player.FirstPersonHands.LeftPose.Down);
            // Setting lastUse makes every release start the cooldown before the next grab.
            lastUse = Time.time;
        }

        void SetNetBeamTarget(IBeamable b)
        {
            var np = GetComponent<Net.NetPlayer>();
            // Only the spawned, owning NetPlayer writes the value; -1 stands for no target.
            if (np && np.IsSpawned && np.IsOwner)
                np.BeamTargetId.Value = b != null ? Net.NetEntity.IdOf(b as Component) : -1;
        }

        void UpdateBeamVisual(Vector3 target)
        {
            var start = hands.MuzzlePosition;
            start = ShotOrigin(0.18f, 0.15f);
            int n = beamLine.positionCount;
            // Each point bows upward by up to 0.15 through sin(t·π), which is zero at both ends,
            // and the jitter tapers the same way, so the beam stays pinned to muzzle and object.
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)(n - 1);
                var p = Vector3.Lerp(start, target, t);
                p += cam.transform.up * Mathf.Sin(t * Mathf.PI) * 0.15f;
                p += Random.insideUnitSphere * 0.02f * Mathf.Sin(t * Mathf.PI);
                beamLine.SetPosition(i, p);
            }
            beamLight.transform.position = target;
            // Flickers between 2.0 and 3.0 intensity.
            beamLight.intensity = 2.5f + Mathf.Sin(Time.time * 20f) * 0.5f;
        }
    }
}
