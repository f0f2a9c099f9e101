/*
 * Runs first-person movement for a CharacterController once per frame. Update first turns look
 * input into yaw and pitch and resizes the capsule for crouching. It then hands off to one of
 * three movement paths: dev fly/noclip, swimming, or normal ground and air walking. The walking
 * path handles jumping, hover, moving platforms, jump pads and bounce floors, and it emits landing
 * and footstep noise. Head-motion springs place the camera rig, and KickLandDip is their only
 * input. Look and FOV settings load in Awake when a GameManager exists, and later changes arrive
 * through the SettingsChanged event.
 */
using System;
using UnityEngine;
using AlienGame.Core;
using AlienGame.Save;
using AlienGame.Stealth;
using AlienGame.Missions;
using AlienGame.Missions.Dungeon;
using AlienGame.Audio;

namespace AlienGame.Player
{
    [RequireComponent(typeof(CharacterController))]
    public class PlayerController : MonoBehaviour
    {
        [Header("Speeds")]
        public float walkSpeed = 3.8f;
        public float sprintSpeed = 6.4f;
        public float crouchSpeed = 2.0f;
        public float acceleration = 14f;
        public float airControl = 0.35f;

        /// <summary>Multiplier applied to all locomotion speeds.</summary>
        public float SpeedMultiplier { get; set; } = 1f;

        [Header("Jump / Hover")]
        public float jumpVelocity = 5.6f;
        public float gravity = -20f;
        public float hoverFallSpeed = -1.2f;
        public float hoverEnergyPerSecond = 18f;

        [Header("Heights")]
        public float standHeight = 1.7f;
        public float crouchHeight = 1.05f;
        public float standEye = 1.55f;
        public float crouchEye = 0.92f;

        [Header("Noise radius (m)")]
        public float crouchNoise = 1.2f;
        public float walkNoise = 4.5f;
        public float sprintNoise = 11f;
        public float landNoise = 7f;
        // Eye height while seated.
        private const float SeatedEye = 1.12f;

        /// <summary>
        /// Update, LookAt and ApplyHeadMotion all write the pitch, head-bob offset and roll here,
        /// so the body transform only ever carries yaw.
        /// </summary>
        public Transform cameraRig; // pitch lives here
        public Camera mainCamera;

        CharacterController cc;
        PlayerEnergy energy;
        /// <summary>
        /// Set in Awake, so the most recently awoken controller wins. OnDestroy clears it only if
        /// it still points at this instance.
        /// </summary>
        public static PlayerController Instance { get; private set; }
        public bool IsCrouching { get; private set; }
        public bool IsSprinting { get; private set; }
        public bool IsHovering { get; private set; }
        public bool Seated { get; set; }
        public bool IsGrounded => cc.isGrounded;
        public Vector3 Velocity => velocity;
        public float HorizontalSpeed => new Vector3(velocity.x, 0, velocity.z).magnitude;
        /// <summary>
        /// Normalised against sprint speed. For example, 3.2 m/s horizontal over 6.4 gives 0.5, so
        /// full walking speed stays below 1.
        /// </summary>
        public float MoveAmount => Mathf.Clamp01(HorizontalSpeed / sprintSpeed);
        public float Yaw => yaw;
        public float Pitch => pitch;
        public bool BlockLook { get; set; }

        Vector3 velocity;
        bool wasGrounded = true;
        float yaw;
        float pitch;
        float sensitivity = 1f;
        float padSensitivity = 1f;
        float aimAssist = 0.5f;
        float stepTimer;
        float currentEye;

        float airTime;
        bool invertY;
        bool padInvertY;
        public System.Action OnFootstep;
        public System.Action<float> OnLanded; // hardness

        /// <summary>
        /// groundHit is filled by OnControllerColliderHit during cc.Move. lastGround keeps it only
        /// while grounded after the move, and the next frame's carry step reads it.
        /// </summary>
        Collider groundHit, lastGround;

        public bool IsSwimming { get; private set; }
        public float swimSpeed = 3.4f;
        public float swimSprintSpeed = 5.4f;
        /// <summary>
        /// The energy component may be absent. The hover branch checks for null, so without it
        /// hover never starts. Settings apply at once only if a GameManager already exists.
        /// </summary>
        void Awake()
        {
            Instance = this;
            cc = GetComponent<CharacterController>();
            energy = GetComponent<PlayerEnergy>();
            cc.height = standHeight;
            cc.center = new Vector3(0, standHeight / 2f, 0);
            cc.radius = 0.32f;
            cc.stepOffset = 0.4f;
            cc.slopeLimit = 50f;
            currentEye = standEye;
            yaw = transform.eulerAngles.y;
            GameManager.SettingsChanged += OnSettings;
            if (GameManager.Instance) OnSettings(GameManager.Instance.Save.settings);
        }

        void OnDestroy()
        {
            GameManager.SettingsChanged -= OnSettings;
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Keeps mouse and gamepad sensitivity and inversion separate. Update picks one pair each
        /// frame based on GameInput.LookIsGamepad.
        /// </summary>
        void OnSettings(GameSettings s)
        {
            sensitivity = s.mouseSensitivity;
            invertY = s.invertY;
            padSensitivity = s.controllerSensitivity;
            padInvertY = s.controllerInvertY;
            aimAssist = s.aimAssist;
            if (mainCamera) mainCamera.fieldOfView = s.fieldOfView;
        }

        void Start()
        {
            if (InputFocus.PlayerHasFocus) GameInput.SetCursorLocked(true);
        }

        /// <summary>
        /// The controller is disabled around the position write so it does not override the new
        /// position. Pitch and all velocity are reset as well.
        /// </summary>
        public void Teleport(Vector3 position, float newYaw)
        {
            cc.enabled = false;
            transform.position = position;
            yaw = newYaw;
            pitch = 0f;
            velocity = Vector3.zero;
            cc.enabled = true;
        }

        /// <summary>
        /// Same as Teleport but keeps the current yaw and pitch.
        /// </summary>
        public void Warp(Vector3 position)
        {
            cc.enabled = false;
            transform.position = position;
            velocity = Vector3.zero;
            cc.enabled = true;
        }

        /// <summary>Adds an impulse to the current velocity.</summary>
        public void Shove(Vector3 v) => velocity += v;

        /// <summary>Turns the body and the view toward a world point.</summary>
        public void LookAt(Vector3 worldPoint)
        {
            // Without a camera rig the eye is taken at standing height above the feet, even if the
            // player is crouched.
            Vector3 eye = cameraRig ? cameraRig.position : transform.position + Vector3.up * standEye;
            Vector3 dir = worldPoint - eye;
            yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
            // Unity's positive X rotation tilts down, so the elevation angle is negated. For a
            // point 1 m up and 1 m ahead, atan2 gives 45 and the pitch becomes -45, which looks
            // up.
            pitch = Mathf.Clamp(-Mathf.Atan2(dir.y, new Vector2(dir.x, dir.z).magnitude) * Mathf.Rad2Deg, -85f, 85f);
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            if (cameraRig) cameraRig.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        }

        /// <summary>
        /// Head-motion state used only by ApplyHeadMotion: the bob phase, the landing-dip spring's
        /// position and velocity, and the smoothed camera roll.
        /// </summary>
        float headPhase, landDip, landDipVel, headRoll;



        /// <summary>
        /// Used instead of normal locomotion while a dev flag is set. Sprint speeds are 16 m/s in
        /// fly mode and 8.96 m/s in noclip, and walking in fly mode is 6.08 m/s.
        /// </summary>
        void DevMove(float dt, bool hasInput)
        {
            var mv = hasInput ? Vector2.ClampMagnitude(GameInput.Move.ReadValue<Vector2>(), 1f) : Vector2.zero;
            bool fly = DevSettings.Fly;
            bool nc = DevSettings.Noclip;
            IsSprinting = hasInput && GameInput.Sprint.IsPressed();
            // Dev fly/noclip speed scales with the walk and sprint speeds.
            float spd = (IsSprinting ? sprintSpeed * (fly ? 2.5f : 1.4f) : walkSpeed * (fly ? 1.6f : 1f)) * SpeedMultiplier;
            Vector3 wish = transform.right * mv.x + transform.forward * mv.y;
            wish *= spd;

            if (fly)
            {
                float vert = (hasInput && GameInput.Jump.IsPressed() ? 1f : 0f) - (hasInput && GameInput.Crouch.IsPressed() ? 1f : 0f);
                wish.y = vert * spd;
                // Fly eases velocity toward the wish at rate 10 on all axes. Non-fly sets
                // horizontal velocity directly, with no acceleration.
                velocity = Vector3.Lerp(velocity, wish, dt * 10f);
            }
            else
            {
                velocity.x = wish.x; velocity.z = wish.z;
                // While grounded and falling, vertical speed is pinned at -2 so the controller
                // keeps touching the floor. Otherwise gravity builds up.
                velocity.y = cc.isGrounded && velocity.y < 0 ? -2f : (velocity.y + gravity * dt);
                if (hasInput && cc.isGrounded && GameInput.Jump.WasPressedThisFrame()) velocity.y = jumpVelocity;
            }

            IsHovering = fly;
            // Fly without noclip still collides through cc.Move and updates wasGrounded before
            // returning.
            if (!nc)
            {
                cc.Move(velocity * dt);
                wasGrounded = cc.isGrounded;
                return;
            }
            // Noclip: skip the CharacterController so the player passes through walls.
            var target = transform.position + velocity * dt;
            // Snap to ground so we never end up sunk in a floor when the player lands on one.
            if (Physics.Raycast(new Vector3(target.x, transform.position.y + 0.6f, target.z), Vector3.down, out var gh, 60f, ~((1 << Layers.Player) | (1 << Layers.LocalBody)), QueryTriggerInteraction.Ignore) && gh.normal.y > 0.5f)
            {
                // Only surfaces with normal.y above 0.5 count as floor. A downward velocity is
                // zeroed in fly mode, or set to the -2 ground value otherwise.
                if (target.y < gh.point.y) { target.y = gh.point.y; if (velocity.y < 0) velocity.y = fly ? 0f : -2f; }
            }
            // The position is written with the controller disabled so the move is not
            // collision-resolved or overridden.
            cc.enabled = false;
            transform.position = target;
            cc.enabled = true;
        }


        /// <summary>
        /// Sprint needs forward input, as on land. Velocity blends toward the wish at rate 3.5,
        /// which gives a drag-like lag.
        /// </summary>
        void SwimMove(float dt, bool hasInput)
        {
            var mv = hasInput ? Vector2.ClampMagnitude(GameInput.Move.ReadValue<Vector2>(), 1f) : Vector2.zero;
            IsSprinting = hasInput && GameInput.Sprint.IsPressed() && mv.y > 0.1f;
            IsHovering = false;
            float spd = (IsSprinting ? swimSprintSpeed : swimSpeed) * SpeedMultiplier;
            // Swim toward where you look.
            Transform look = mainCamera ? mainCamera.transform : transform;
            Vector3 wish = (look.forward * mv.y + look.right * mv.x) * spd;
            float vert = (hasInput && GameInput.Jump.IsPressed() ? 1f : 0f) - (hasInput && GameInput.Crouch.IsPressed() ? 1f : 0f);
            wish.y += vert * spd * 0.8f;
            // With almost no input, the wish turns into a 0.35 m/s rise, so an idle swimmer drifts
            // upward.
            if (wish.sqrMagnitude < 0.01f) wish.y = 0.35f; // gentle buoyancy when idle
            velocity = Vector3.Lerp(velocity, wish, dt * 3.5f);
            // Surface jump while afloat (only when there's air above the water line).
            bool atSurface = !WaterVolume.Submerged(transform.position + Vector3.up * 1.55f);
            // The surface test is 1.55 m above the feet, higher than the 1.0 m swim test. A jump
            // there sets 5.32 m/s, which is 0.95 of the jump velocity.
            if (atSurface && hasInput && GameInput.Jump.WasPressedThisFrame())
            {
                velocity.y = jumpVelocity * 0.95f;
            }
            // Near the surface, upward speed is capped at 0.2 m/s unless vertical input is upward.
            // The player settles at the water line instead of popping out.
            if (atSurface && velocity.y > 0f && vert <= 0f) velocity.y = Mathf.Min(velocity.y, 0.2f);
            cc.Move(velocity * dt);
            wasGrounded = cc.isGrounded;
            // Reset so that leaving the water does not count time spent swimming as a fall when
            // the landing check runs.
            airTime = 0f;
        }

        void OnControllerColliderHit(ControllerColliderHit hit)
        {
            // Only contacts with normal.y above 0.6 are kept as ground. Walls and ceilings hit
            // during the same Move leave groundHit unchanged.
            if (hit.normal.y > 0.6f) groundHit = hit.collider;
        }

        // Atomic-Heart-style sticky body+head (gated by the headBob setting): the head eases into
        // step and coasts back out using springs, instead of snapping with the controller.
        void ApplyHeadMotion(float dt, Vector2 mv)
        {
            // Head bob defaults to on when no GameManager exists.
            bool bobOn = GameManager.Instance == null || GameManager.Instance.Save.settings.headBob;
            // Measured against walk speed and clamped to 1, so sprinting gets its larger motion
            // from the sprint rate and amplitude, not from a larger speed01.
            float speed01 = Mathf.Clamp01(new Vector2(velocity.x, velocity.z).magnitude / Mathf.Max(0.1f, walkSpeed));
            bool grounded = cc.isGrounded;

            float rate = IsCrouching ? 5.5f : IsSprinting ? 11.5f : 8.5f;
            if (grounded) headPhase += dt * rate * speed01;
            float amp = (IsCrouching ? 0.018f : IsSprinting ? 0.045f : 0.026f) * Mathf.Clamp01(speed01) * (grounded ? 1f : 0f);
            // Bob swings between +amp/2 and -amp/2. At full walking speed amp is 0.026, so the eye
            // moves about ±0.013 m around currentEye.
            float bob = -Mathf.Abs(Mathf.Sin(headPhase)) * amp + amp * 0.5f;
            float sway = Mathf.Cos(headPhase) * amp * 0.5f;

            // Spring-damped landing dip.
            landDipVel += (-landDip * 120f - landDipVel * 14f) * dt;
            // Semi-implicit spring with stiffness 120 and damping 14. A kick dips the eye and it
            // settles back to 0.
            landDip += landDipVel * dt;

            float targetRoll = -mv.x * (IsSprinting ? 2.2f : 1.4f) + (IsCrouching ? Mathf.Sin(headPhase) * 1.6f * speed01 : 0f);
            // The roll leans against strafe input, with a wobble while crouched. When bob is off
            // it still eases back to 0 rather than snapping.
            headRoll = Mathf.Lerp(headRoll, bobOn ? targetRoll : 0f, dt * 8f);
            if (!bobOn) { sway = 0f; bob = 0f; }

            // Runs after Update's plain pitch rotation and replaces it, adding roll. The eye
            // offset also carries the landing dip even when bob is off, though KickLandDip adds
            // nothing then.
            cameraRig.localPosition = new Vector3(sway, currentEye + bob + landDip, 0);
            cameraRig.localRotation = Quaternion.Euler(pitch, 0f, headRoll);
        }

        /// <summary>Spring-damper kick on the eyes (landings, launches) — stays gated by the head-bob setting.</summary>
        void KickLandDip(float hard)
        {
            if (GameManager.Instance != null && !GameManager.Instance.Save.settings.headBob) return;
            // Pushes the dip spring downward. For example, hard = 1 subtracts 3.7 from its
            // velocity, and a jump-pad kick of 0.5 subtracts 2.45.
            landDipVel -= 1.2f + hard * 2.5f;
        }

        /// <summary>One-shot kick to the view pitch (clamped) and yaw, e.g. when receiving damage.</summary>
        public void AddLookKick(float pitchKick, float yawKick)
        {
            // A positive pitchKick raises the view, because a lower pitch looks up. Yaw is
            // unclamped.
            pitch = Mathf.Clamp(pitch - pitchKick, -85f, 85f);
            yaw += yawKick;
        }
        void Update()
        {
            bool game = GameInput.GameplayEnabled;
            float dt = Time.deltaTime;
            // While the controller is disabled, all of Update is skipped, including look, crouch
            // and movement.
            if (!cc.enabled) return;

            // Look
            if (game && !BlockLook)
            {
                var inputAsset = GameInput.Look.ReadValue<Vector2>();
                Vector2 look;
                // The gamepad look is time-based and uses unscaled time, so a changed time scale
                // does not slow the stick.
                if (GameInput.LookIsGamepad)
                {
                    // Stick is non-linear: deflection squared eases off the centre.
                    Vector2 curved = inputAsset * inputAsset.magnitude;
                    // Aim assist — eases the stick a touch when something is in the crosshair ray.
                    float assist = 1f;
                    // With aim assist at 0.5 and an NPC within 25 m along the view sphere-cast,
                    // the stick rate drops to 1 - 0.275 = 0.725 of normal.
                    if (aimAssist > 0f && mainCamera && Physics.SphereCast(mainCamera.transform.position, 0.3f, mainCamera.transform.forward, out _, 25f, 1 << Layers.NPC, QueryTriggerInteraction.Ignore)) assist = 1f - aimAssist * 0.55f;
                    // 190 deg/s at full deflection.
                    look = curved * (190f * padSensitivity * assist * Time.unscaledDeltaTime);
                }
                else look = inputAsset * (0.08f * sensitivity);

                // Inversion follows the active device. Pitch is clamped to ±85 so the view never
                // flips over the top.
                bool inv = GameInput.LookIsGamepad ? padInvertY : invertY;
                yaw += look.x;
                pitch += inv ? look.y : -look.y;
                pitch = Mathf.Clamp(pitch, -85f, 85f);
            }
            // Applied every frame, even when look is blocked, so changes from LookAt, AddLookKick
            // or Teleport still show up.
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            if (cameraRig) cameraRig.localRotation = Quaternion.Euler(pitch, 0f, 0f);

            // Crouch (auto-uncrouch is blocked by anything above the head)
            bool crouchPressed = game && GameInput.Crouch.IsPressed();
            // Sweeps a 0.304 m sphere up 1.28 m from just above the feet, using the default radius
            // 0.32. Any SightBlockers hit keeps the player crouched.
            if (!crouchPressed && IsCrouching && Physics.SphereCast(transform.position + Vector3.up * (cc.radius + 0.05f), cc.radius * 0.95f, Vector3.up, out _, standHeight - cc.radius - 0.1f, Layers.SightBlockers, QueryTriggerInteraction.Ignore))
                crouchPressed = true; // stay crouched until there's room
            IsCrouching = crouchPressed;
            float targetHeight = IsCrouching ? crouchHeight : standHeight;
            // The capsule height changes at 6 m/s, so going from standing to crouched (0.65 m)
            // takes about 0.11 s. The centre follows so the feet stay in place.
            cc.height = Mathf.MoveTowards(cc.height, targetHeight, dt * 6f);
            cc.center = new Vector3(0, cc.height / 2f, 0);
            // A seated eye height overrides both crouch and stand.
            currentEye = Mathf.Lerp(currentEye, Seated ? SeatedEye : (IsCrouching ? crouchEye : standEye), dt * 12f);
            // Runs before the movement branch, so head motion still applies during dev and swim
            // movement.
            if (cameraRig) ApplyHeadMotion(dt, game ? GameInput.Move.ReadValue<Vector2>() : Vector2.zero);

            // Dev fly / noclip — bypass normal locomotion so the player can investigate without
            // CharacterController fighting them.
            if (DevSettings.Fly || DevSettings.Noclip) { DevMove(dt, game); return; }
            // Submersion is tested 1.0 m above the feet. Dev movement has priority, so flying
            // through water never swims.
            IsSwimming = WaterVolume.Submerged(transform.position + Vector3.up * 1.0f);
            if (IsSwimming) { SwimMove(dt, game); return; }

            // Move
            Vector2 mv = game ? GameInput.Move.ReadValue<Vector2>() : Vector2.zero;

            // Clamping stops diagonal input from going faster than straight input.
            mv = Vector2.ClampMagnitude(mv, 1f);
            // Sprint needs forward input above 0.1 and no crouch. Strafing or backing up stays at
            // walk speed.
            IsSprinting = game && GameInput.Sprint.IsPressed() && !IsCrouching && mv.y > 0.1f;
            float target = IsCrouching ? crouchSpeed : (IsSprinting ? sprintSpeed : walkSpeed);
            target *= SpeedMultiplier;
            Vector3 wish = transform.right * mv.x + transform.forward * mv.y;
            wish *= target;

            float accel = cc.isGrounded ? acceleration : acceleration * airControl;
            Vector3 horiz = new Vector3(velocity.x, 0, velocity.z);
            // Acceleration scales with the target speed. Grounded walking gets 14 × 3.8 = 53.2
            // m/s², reaching full speed in about 0.07 s, and in the air it is 0.35 of that.
            horiz = Vector3.MoveTowards(horiz, wish, accel * target * dt);
            velocity.x = horiz.x; velocity.z = horiz.z;

            IsHovering = false;
            if (cc.isGrounded)
            {
                // Pins vertical speed at -2 on the ground so the controller stays grounded.
                // Jumping is not allowed while crouched.
                if (velocity.y < 0) velocity.y = -2f;
                if (game && GameInput.Jump.WasPressedThisFrame() && !IsCrouching)
                {
                    velocity.y = jumpVelocity;
                    AudioManager.Play("jump", transform.position, 0.5f, 0.06f);
                }
            }
            else
            {
                velocity.y += gravity * dt;
                // Hover (hold jump mid-air while falling).
                if (game && GameInput.Jump.IsPressed() && velocity.y < hoverFallSpeed && energy != null && energy.TrySpend(hoverEnergyPerSecond * dt))
                {
                    // Hover only starts when falling faster than -1.2 m/s, then eases toward -1.2
                    // at 60 m/s². At 18 energy per second, a full 100 lasts about 5.5 s.
                    velocity.y = Mathf.MoveTowards(velocity.y, hoverFallSpeed, 60f * dt);
                    IsHovering = true;
                }
            }



            // Carry: when standing on a mover, add its frame delta and its conveyor's belt push to this frame's move (one Move call, no ground jitter).
            Vector3 carry = Vector3.zero;
            // lastGround comes from the previous frame. Platform Delta is added unscaled and belt
            // Push is scaled by dt. Both are one-frame displacements that never enter velocity.
            if (cc.isGrounded && lastGround)
            {
                var plat = lastGround.GetComponentInParent<MovingPlatform>();
                if (plat) carry += plat.Delta;
                var belt = lastGround.GetComponentInParent<Conveyor>();
                if (belt) carry += belt.Push * dt;
            }

            // Cleared so that only contacts from this Move call count as ground.
            groundHit = null;
            cc.Move(velocity * dt + carry);
            lastGround = cc.isGrounded ? groundHit : null;

            // Jump pad — launches the player.
            if (cc.isGrounded && groundHit)
            {
                var pad = groundHit.GetComponentInParent<JumpPad>();
                if (pad != null && pad.enabled)
                {
                    // The pad's launch replaces the whole velocity, horizontal included.
                    velocity = pad.Launch(this);
                    KickLandDip(0.5f);
                    airTime = 0f;
                }
            }

            // Bouncy floor — launches the player upward.
            bool bounced = false;
            // Checks only the collider itself, not its parents, unlike the jump pad. Only vertical
            // velocity is replaced, and holding jump is passed to the bounce.
            if (cc.isGrounded && groundHit && groundHit.TryGetComponent<BounceSurface>(out var bounce))
            {
                velocity.y = bounce.Launch(this, game && GameInput.Jump.IsPressed());
                bounced = true;
                KickLandDip(0.6f);
                airTime = 0f;
            }

            // Landing
            if (!cc.isGrounded) airTime += dt;
            // Landing effects need more than 0.35 s in the air. A bounce frame never counts as a
            // landing.
            if (cc.isGrounded && !wasGrounded && !bounced)
            {
                if (airTime > 0.35f)
                {
                    // Hardness ramps over 0.8 s after the threshold. For example, 0.75 s airborne
                    // gives hard 0.5, noise 7 × 1.0 = 7 m (2.8 m crouched) and volume 0.6. At 1.15
                    // s it reaches 1 and 10.5 m.
                    float hard = Mathf.Clamp01((airTime - 0.35f) / 0.8f);
                    float noise = IsCrouching ? landNoise * 0.4f : landNoise * (0.5f + hard);
                    NoiseSystem.Emit(transform.position, noise, NoiseKind.Landing, gameObject);
                    AudioManager.Play("land", transform.position, 0.4f + hard * 0.4f, 0.06f);
                    OnLanded?.Invoke(hard);
                    KickLandDip(hard);
                }
                airTime = 0f;
            }
            // A bounce is airborne, not a landing — don't let wasGrounded think the player just touched down.
            wasGrounded = cc.isGrounded && !bounced;

            // Footsteps
            float horizSpeed = HorizontalSpeed;
            // Steps need grounded movement faster than 0.4 m/s. Otherwise the timer is primed to
            // 0.3, so the first step after starting lands after 0.15 s walking, 0.32 s crouched,
            // or on the next frame sprinting.
            if (cc.isGrounded && !bounced && horizSpeed > 0.4f)
            {
                float interval = IsCrouching ? 0.62f : (IsSprinting ? 0.3f : 0.45f);
                stepTimer += dt;
                if (stepTimer >= interval)
                {
                    stepTimer = 0f;
                    // Crouching has the quietest noise radius and sprinting the loudest, matching
                    // the step intervals above.
                    float noise = IsCrouching ? crouchNoise : (IsSprinting ? sprintNoise : walkNoise);
                    NoiseSystem.Emit(transform.position, noise, NoiseKind.Footstep, gameObject);
                    AudioManager.Play("footstep_alien", transform.position, IsCrouching ? 0.15f : (IsSprinting ? 0.55f : 0.32f), 0.12f);
                    OnFootstep?.Invoke();
                }
            }
            else stepTimer = 0.3f;
        }
    }
}
