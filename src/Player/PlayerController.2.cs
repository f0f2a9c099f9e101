/*
 * Moves the player each Update through a CharacterController. Mouse or stick look turns the body
 * by yaw and the camera rig by pitch. Crouching shrinks the capsule unless a ceiling blocks
 * standing, horizontal velocity accelerates toward the input direction, and vertical velocity
 * handles jumping, gravity and energy-paid hovering. After the move it resolves bounce pads,
 * landings and footsteps, emitting NoiseSystem noise and playing sounds. With the Fly or Noclip
 * dev settings on, DevMove replaces the movement part, and other code pushes in through Teleport,
 * Shove, LookAt and AddLookKick.
 */
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Stealth;
using UnityEngine;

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

        public Transform cameraRig;
        public Camera mainCamera;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still refers to this instance, so the
        /// most recently awoken controller wins.
        /// </summary>
        public static PlayerController Instance { get; private set; }

        public bool IsCrouching { get; private set; }
        public bool IsSprinting { get; private set; }
        public bool IsHovering { get; private set; }
        /// <summary>
        /// Set from outside; it lowers the eye to SeatedEye, and LocalBody uses it for the sit
        /// pose.
        /// </summary>
        public bool Seated { get; set; }
        public bool IsGrounded => cc.isGrounded;
        public Vector3 Velocity => velocity;
        public float HorizontalSpeed => new Vector3(velocity.x, 0f, velocity.z).magnitude;
        /// <summary>
        /// Horizontal speed as a 0–1 fraction of sprint speed; walking at 3.8 m/s gives about 0.59.
        /// </summary>
        public float MoveAmount => Mathf.Clamp01(HorizontalSpeed / sprintSpeed);
        public float Yaw => yaw;
        public float Pitch => pitch;
        public bool BlockLook { get; set; }
        public float SpeedMultiplier { get; set; } = 1f;
        private const float SeatedEye = 1.12f;

        private CharacterController cc;
        private PlayerEnergy energy;
        private Vector3 velocity;
        private float yaw, pitch;
        /// <summary>
        /// Ground state after the previous move, compared against the current state to detect the
        /// touchdown frame.
        /// </summary>
        private bool wasGrounded = true;
        private float stepTimer;
        private float currentEye;
        private float airTime;
        private float sensitivity = 1f, padSensitivity = 1f, aimAssist = 0.5f;
        private bool invertY, padInvertY;

        public System.Action OnFootstep;
        public System.Action<float> OnLanded; // normalized impact hardness

        /// <summary>
        /// Ground collider from the latest Move, filled by OnControllerColliderHit and cleared
        /// before each normal Move.
        /// </summary>
        private Collider groundHit;
        /// <summary>
        /// Head bob phase in radians, landing dip offset and its spring velocity, and smoothed
        /// camera roll in degrees.
        /// </summary>
        private float headPhase, landDip, landDipVel, headRoll;
        private void Awake()
        {
            Instance = this;
            cc = GetComponent<CharacterController>();
            energy = GetComponent<PlayerEnergy>();
            cc.height = standHeight;
            // A center at half the height keeps the capsule's bottom at the transform origin;
            // Update keeps this as the height changes.
            cc.center = new Vector3(0, standHeight / 2f, 0);
            cc.radius = 0.32f;
            cc.stepOffset = 0.4f;
            cc.slopeLimit = 50f;
            currentEye = standEye;
            yaw = transform.eulerAngles.y;
            GameManager.SettingsChanged += OnSettings;
            // Subscribes for later changes and applies the current settings once now if a
            // GameManager exists.
            if (GameManager.Instance) OnSettings(GameManager.Instance.Save.settings);
        }

        private void OnDestroy()
        {
            GameManager.SettingsChanged -= OnSettings;
            if (Instance == this) Instance = null;
        }

        private void OnSettings(Save.GameSettings s)
        {
            sensitivity = s.mouseSensitivity;
            invertY = s.invertY;
            padSensitivity = s.controllerSensitivity;
            padInvertY = s.controllerInvertY;
            aimAssist = s.aimAssist;
            if (mainCamera) mainCamera.fieldOfView = s.fieldOfView;
        }

        private void Start()
        {
            if (InputFocus.PlayerHasFocus) GameInput.SetCursorLocked(true);
        }

        public void Teleport(Vector3 position, float newYaw)
        {
            // The controller is disabled around the direct position write so the new position
            // takes effect. Velocity and pitch are zeroed so the player arrives still and looking
            // level.
            cc.enabled = false;
            transform.position = position;
            yaw = newYaw;
            pitch = 0f;
            velocity = Vector3.zero;
            cc.enabled = true;
        }

        /// <summary>
        /// Adds straight to velocity. In normal movement the horizontal part then decays toward
        /// input speed through the acceleration step, and gravity acts on the vertical part.
        /// </summary>
        public void Shove(Vector3 v) => velocity += v;

        /// <summary>Snaps body yaw and look pitch so a world point is dead-ahead.</summary>
        public void LookAt(Vector3 worldPoint)
        {
            // Aims from the camera rig when present, otherwise from standing eye height above the
            // feet.
            Vector3 eye = cameraRig ? cameraRig.position : transform.position + Vector3.up * standEye;
            Vector3 d = worldPoint - eye;
            yaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            // Yaw 0 faces +Z. Pitch is negated because a positive X rotation tilts the view down,
            // so a point 1 m above and 1 m ahead gives -45°.
            pitch = Mathf.Clamp(-Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg,
                                -85f, 85f);
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            if (cameraRig) cameraRig.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        }

        private void DevMove(float dt, bool hasInput)
        {
            Vector2 mv = hasInput ? Vector2.ClampMagnitude(GameInput.Move.ReadValue<Vector2>(), 1f) : Vector2.zero;
            bool fly = DevSettings.Fly;
            bool noclip = DevSettings.Noclip;
            IsSprinting = hasInput && GameInput.Sprint.IsPressed();
            // Fly multiplies speed by 2.5 when sprinting and by 1.6 when walking, while plain
            // noclip only boosts sprint by 1.4. For example, fly sprint is 6.4×2.5 = 16 m/s.
            float speed = (IsSprinting ? sprintSpeed * (fly ? 2.5f : 1.4f)
                                       : walkSpeed * (fly ? 1.6f : 1f)) * SpeedMultiplier;
            Vector3 move = (transform.right * mv.x + transform.forward * mv.y) * speed;
            if (fly)
            {
                // Jump rises and crouch sinks, and velocity eases toward the target by
                // deltaTime×10 per frame, giving flight a short glide.
                float ud = (hasInput && GameInput.Jump.IsPressed() ? 1f : 0f)
                         - (hasInput && GameInput.Crouch.IsPressed() ? 1f : 0f);
                move.y = ud * speed;
                velocity = Vector3.Lerp(velocity, move, dt * 10f);
            }
            else
            {
                velocity.x = move.x; velocity.z = move.z;
                // Without fly, ground handling follows Update's rules but sets horizontal speed
                // instantly instead of accelerating.
                velocity.y = cc.isGrounded && velocity.y < 0 ? -2f : velocity.y + gravity * dt;
                if (hasInput && cc.isGrounded && GameInput.Jump.WasPressedThisFrame()) velocity.y = jumpVelocity;
            }
            IsHovering = fly;
            // Without noclip the controller still collides normally; only speed and flight differ.
            if (!noclip)
            {
                cc.Move(velocity * dt);
                wasGrounded = cc.isGrounded;
                return;
            }
            // Noclip: terrain keeps you upright; structures are ignored entirely.
            Vector3 target = transform.position + velocity * dt;
            // The ground probe starts 0.6 m above the current height at the target's XZ and
            // reaches 60 m down, ignoring triggers and layers 8 and 14. Only surfaces with
            // normal.y above 0.5 (slopes under 60°) count, and the target is raised only when it
            // would sink below them.
            if (Physics.Raycast(new Vector3(target.x, transform.position.y + 0.6f, target.z),
                                Vector3.down, out RaycastHit gh, 60f,
                                ~(1 << 8 | 1 << 14),
                                QueryTriggerInteraction.Ignore) && gh.normal.y > 0.5f
                && target.y < gh.point.y)
            {
                target.y = gh.point.y;
                // Meeting terrain stops descent: zero while flying, and -2 otherwise to match the
                // walking ground press.
                if (velocity.y < 0f) velocity.y = fly ? 0f : -2f;
            }
            cc.enabled = false;
            transform.position = target;
            cc.enabled = true;
        }

        private void OnControllerColliderHit(ControllerColliderHit hit)
        {
            // Only contacts with normal.y above 0.6 (slopes under about 53°) are kept as ground,
            // so walls and steep faces are never taken for a bounce pad.
            if (hit.normal.y > 0.6f) groundHit = hit.collider;
        }

        private void ApplyHeadMotion(float dt, Vector2 mv)
        {
            // This local holds the head-bob setting and defaults to on without a GameManager. When
            // it is off, bob and roll go to zero, but the dip spring still settles.
            bool enabled = GameManager.Instance == null || GameManager.Instance.Save.settings.headBob;
            // Speed is normalized to walk speed and capped at 1, so the phase rate of 5.5, 8.5 or
            // 11.5 rad/s scales down only below walking speed.
            float speedN = Mathf.Clamp01(new Vector2(velocity.x, velocity.z).magnitude / Mathf.Max(0.1f, walkSpeed));
            bool grounded = cc.isGrounded;
            float rate = IsCrouching ? 5.5f : IsSprinting ? 11.5f : 8.5f;
            if (grounded) headPhase += dt * rate * speedN;

            float amp = (IsCrouching ? 0.018f : IsSprinting ? 0.045f : 0.026f) * Mathf.Clamp01(speedN) * (grounded ? 1f : 0f);
            // bobY swings between +amp/2 and -amp/2 twice per phase cycle, so walking (amp 0.026)
            // moves ±0.013 m. bobX sways ±amp/2 once per cycle.
            float bobY = -Mathf.Abs(Mathf.Sin(headPhase)) * amp + amp * 0.5f;
            float bobX = Mathf.Cos(headPhase) * amp * 0.5f;

            // Spring-damped landing head-dip.
            landDipVel += (-landDip * 120f - landDipVel * 14f) * dt;
            landDip += landDipVel * dt;

            // Strafe lean into the motion + a crouch sway.
            float roll = -mv.x * (IsSprinting ? 2.2f : 1.4f)
                       + (IsCrouching ? Mathf.Sin(headPhase) * 1.6f * speedN : 0f);
            headRoll = Mathf.Lerp(headRoll, enabled ? roll : 0f, dt * 8f);

            if (!enabled) { bobX = 0f; bobY = 0f; }
            cameraRig.localPosition = new Vector3(bobX, currentEye + bobY + landDip, 0f);
            // This rotation includes roll and replaces the pitch-only rotation Update set earlier
            // the same frame.
            cameraRig.localRotation = Quaternion.Euler(pitch, 0f, headRoll);
        }

        private void KickLandDip(float hard)
        {
            if (GameManager.Instance != null && !GameManager.Instance.Save.settings.headBob) return;
            // Starts the dip moving down at 1.2 to 3.7 per second depending on hardness; a bounce
            // passes 0.6, giving 2.7.
            landDipVel -= 1.2f + hard * 2.5f;
        }

        public void AddLookKick(float pitchKick, float yawKick)
        {
            // A positive pitchKick lowers pitch, which raises the view; the result stays within
            // the same ±85° as mouse look.
            pitch = Mathf.Clamp(pitch - pitchKick, -85f, 85f);
            yaw += yawKick;
        }

        private void Update()
        {
            bool gameplay = GameInput.GameplayEnabled;
            float dt = Time.deltaTime;

            // While the controller is disabled, look and movement stay frozen.
            if (!cc.enabled) return;

            if (gameplay && !BlockLook)
            {
                Vector2 look = GameInput.Look.ReadValue<Vector2>();
                Vector2 add;
                bool inv;
                if (GameInput.LookIsGamepad)
                {
                    // Squared stick deflection for finer control; aim assist slows the turn
                    // while something is under the crosshair.
                    Vector2 vec = look * look.magnitude;
                    float assist = 1f;
                    if (aimAssist > 0f && mainCamera
                        && Physics.SphereCast(mainCamera.transform.position, 0.3f,
                                              mainCamera.transform.forward,
                                              out RaycastHit aimed, 25f, 1 << 9,
                                              QueryTriggerInteraction.Ignore))
                        assist = 1f - aimAssist * 0.55f;
                    // Full deflection turns about 190°/s times sensitivity, and half deflection
                    // gives 0.25 of that (47.5°/s). Unscaled time keeps stick turning independent
                    // of the time scale.
                    add = vec * (190f * padSensitivity * assist * Time.unscaledDeltaTime);
                    inv = padInvertY;
                }
                else
                {
                    add = look * (0.08f * sensitivity);
                    inv = invertY;
                }
                yaw += add.x;
                // Pitch grows downward, so look.y is subtracted normally and added when invert is
                // on.
                pitch += inv ? add.y : -add.y;
                pitch = Mathf.Clamp(pitch, -85f, 85f);
            }
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            if (cameraRig) cameraRig.localRotation = Quaternion.Euler(pitch, 0f, 0f);

            bool wantCrouch = gameplay && GameInput.Crouch.IsPressed();
            // Don't stand up under a low roof.
            if (!wantCrouch && IsCrouching &&
                Physics.SphereCast(transform.position + Vector3.up * (cc.radius + 0.05f), cc.radius * 0.95f,
                                   Vector3.up, out RaycastHit head, standHeight - cc.radius - 0.1f, Layers.SightBlockers,
                                   QueryTriggerInteraction.Ignore))
                wantCrouch = true;
            IsCrouching = wantCrouch;

            float targetH = IsCrouching ? crouchHeight : standHeight;
            // Height changes at 6 m/s, so the 0.65 m from standing to crouching takes about 0.11
            // s. The center is recomputed each frame so the feet stay planted.
            cc.height = Mathf.MoveTowards(cc.height, targetH, dt * 6f);
            cc.center = new Vector3(0, cc.height / 2f, 0);
            // Eye height eases toward its target at deltaTime×12, and seated takes priority over
            // crouching.
            currentEye = Mathf.Lerp(currentEye, Seated ? SeatedEye : IsCrouching ? crouchEye : standEye, dt * 12f);
            if (cameraRig)
                ApplyHeadMotion(dt, gameplay ? GameInput.Move.ReadValue<Vector2>() : Vector2.zero);

            // Bounce pads, landing noise and footsteps below don't run during dev movement.
            if (DevSettings.Fly || DevSettings.Noclip)
            {
                DevMove(dt, gameplay);
                return;
            }

            Vector2 input = gameplay ? GameInput.Move.ReadValue<Vector2>() : Vector2.zero;
            input = Vector2.ClampMagnitude(input, 1f);
            // Sprint needs forward input above 0.1 and no crouch, so pure strafing or backing up
            // stays at walk speed.
            IsSprinting = gameplay && GameInput.Sprint.IsPressed() && !IsCrouching && input.y > 0.1f;
            float speed = (IsCrouching ? crouchSpeed : IsSprinting ? sprintSpeed : walkSpeed) * SpeedMultiplier;
            Vector3 targetDir = transform.right * input.x + transform.forward * input.y;
            Vector3 target = targetDir * speed;

            float accel = cc.isGrounded ? acceleration : acceleration * airControl;
            Vector3 horizontal = new Vector3(velocity.x, 0, velocity.z);
            // The step is acceleration × target speed × dt, so reaching full speed from rest takes
            // about 1/acceleration seconds whatever the speed. That is about 0.07 s on the ground
            // and 0.2 s in the air with airControl 0.35.
            horizontal = Vector3.MoveTowards(horizontal, target, accel * speed * dt);
            velocity.x = horizontal.x;
            velocity.z = horizontal.z;

            IsHovering = false;
            if (cc.isGrounded)
            {
                // A small constant downward speed keeps the controller pressed to the ground so
                // isGrounded stays true on the next move.
                if (velocity.y < 0) velocity.y = -2f;
                if (gameplay && GameInput.Jump.WasPressedThisFrame() && !IsCrouching)
                {
                    velocity.y = jumpVelocity;
                    AudioManager.Play("jump", transform.position, 0.5f, 0.06f, 30f);
                }
            }
            else
            {
                velocity.y += gravity * dt;
                // Hover: hold jump while falling, burns energy.
                if (gameplay && GameInput.Jump.IsPressed() && velocity.y < hoverFallSpeed && energy != null && energy.TrySpend(hoverEnergyPerSecond * dt))
                {
                    velocity.y = Mathf.MoveTowards(velocity.y, hoverFallSpeed, 60f * dt);
                    IsHovering = true;
                }
            }

            // Cleared so a collider from an earlier frame can't trigger a bounce.
            groundHit = null;
            cc.Move(velocity * dt);

            // Landing on a bounce surface relaunches immediately; that touchdown doesn't
            // count as a normal landing.
            bool bounced = false;
            if (cc.isGrounded && groundHit && groundHit.TryGetComponent(out BounceSurface pad))
            {
                // The pad chooses the new upward speed, told whether jump is held. Marking the
                // bounce makes this frame skip landing noise and footsteps.
                velocity.y = pad.Launch(this, gameplay && GameInput.Jump.IsPressed());
                bounced = true;
                KickLandDip(0.6f);
                airTime = 0f;
            }
            if (!cc.isGrounded) airTime += dt;

            if (cc.isGrounded && !wasGrounded && !bounced)
            {
                if (airTime > 0.35f)
                {
                    // Falls under 0.35 s are silent. Hardness ramps from 0 at 0.35 s to 1 at 1.15
                    // s, so 0.75 s airborne gives 0.5, a 7 m landing noise (2.8 m if crouched) and
                    // volume 0.6.
                    float hard = Mathf.Clamp01((airTime - 0.35f) / 0.8f);
                    float mult = IsCrouching ? landNoise * 0.4f : landNoise * (0.5f + hard);
                    NoiseSystem.Emit(transform.position, mult, NoiseKind.Landing, gameObject, true);
                    AudioManager.Play("land", transform.position, 0.4f + hard * 0.4f, 0.06f, 30f);
                    OnLanded?.Invoke(hard);
                    KickLandDip(hard);
                }
                airTime = 0f;
            }
            // A bounce leaves this false, so the next real touchdown is still detected as a
            // landing.
            wasGrounded = cc.isGrounded && !bounced;

            float hm = HorizontalSpeed;
            if (cc.isGrounded && !bounced && hm > 0.4f)
            {
                // Step spacing in seconds; with the default noise fields, each step is heard
                // within 1.2 m crouched, 4.5 m walking or 11 m sprinting.
                float interval = IsCrouching ? 0.62f : IsSprinting ? 0.30f : 0.45f;
                stepTimer += dt;
                if (stepTimer >= interval)
                {
                    stepTimer = 0f;
                    float r = IsCrouching ? crouchNoise : IsSprinting ? sprintNoise : walkNoise;
                    NoiseSystem.Emit(transform.position, r, NoiseKind.Footstep, gameObject, true);
                    AudioManager.Play("footstep_alien", transform.position, IsCrouching ? 0.15f : IsSprinting ? 0.55f : 0.32f, 0.12f, 30f);
                    OnFootstep?.Invoke();
                }
            }
            else
            {
                // Presetting 0.3 makes the first step come interval minus 0.3 s after moving
                // starts: 0.15 s walking, 0.32 s crouched, and on the first frame when sprinting.
                stepTimer = 0.3f;
            }
        }
    }
}
