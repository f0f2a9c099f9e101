/*
 * Continuous beam weapon that drains energy while held. FireDown enters the firing state, breaks
 * the cloak and shows the beam. Each FireHeld frame raycasts, stuns NPCs it touches, batches
 * damage to IDamageable targets in 0.1 s steps, and emits sparks and periodic noise. It also heats
 * the resolved meltable part until that part's melt time, then melts it directly on the server or
 * asks the server by RPC. Stop runs on release, cancel, unequip or running out of energy; it
 * clears firing and heat, hides the effects, reports the laser off in multiplayer and starts the
 * cooldown.
 */
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Stealth;
using UnityEngine;

namespace AlienGame.Weapons
{
    public class LaserGun : WeaponBase
    {
        public const string WeaponId = "laser";
        public float range = 40f;
        public float drainPerSecond = 9f;
        public float damagePerSecond = 70f;

        public override string Id => WeaponId;
        public override string DisplayName => "Disintegrator";
        public override string Description => "Hold to melt anything on Earth into sparks. Not exactly stealthy.";
        public override Color Color => new Color(1f, 0.25f, 0.2f);
        public override string Icon => "DL";
        public override float Cooldown => 0.1f;

        private LineRenderer beam;
        private Light tipLight;
        private AudioSource hum;
        private IDamageable dmgTarget;
        /// <summary>
        /// Holds damage gathered for dmgTarget between 0.1 s applications; it resets to zero when
        /// the target changes.
        /// </summary>
        private float dmgPending;
        private float dmgTimer;
        private float sparkTimer;
        /// <summary>
        /// heatTarget and heat track the part under the beam and how many seconds it has been
        /// heated; a change of part restarts heat at 0.
        /// </summary>
        private GameObject heatTarget;
        private float heat;
        private float noiseTimer;
        private bool firing;
        private string aimHint;

        public override string AimHint => aimHint;

        public override void Init(PlayerController controller, UnityEngine.Camera camera, FirstPersonHands h)
        {
            base.Init(controller, camera, h);
            GameObject go = new GameObject("LaserFX");
            go.transform.SetParent(transform, false);
            beam = go.AddComponent<LineRenderer>();
            beam.positionCount = 2;
            beam.widthMultiplier = 0.07f;
            Material mat = MaterialLibrary.BeamInstance(new Color(3.0f, 0.5f, 0.35f, 1f), 1f, 0f, 2f);
            mat.SetFloat("_BandSharpness", 0f); mat.SetFloat("_VerticalFade", 0f);
            beam.sharedMaterial = mat;
            beam.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            beam.enabled = false;

            tipLight = new GameObject("LaserTip").AddComponent<Light>();
            tipLight.transform.SetParent(go.transform);
            tipLight.type = LightType.Point; tipLight.color = new Color(1f, 0.35f, 0.2f);
            // The light stays dark until firing sets its intensity each frame.
            tipLight.range = 3.5f; tipLight.intensity = 0;

            hum = AudioManager.CreateLoop("beam_loop", transform, 0.45f, false);
            if (hum) hum.pitch = 1.9f;
        }

        public override void Tick(float dt)
        {
            aimHint = null;
            if (!IsEquipped || firing) return;
            if (Aim(out RaycastHit hit, range) && Disintegrator.Resolve(hit.collider))
                aimHint = "Melt";
        }

        public override void FireDown()
        {
            if (!Ready) return;
            firing = true;
            heatTarget = null; heat = 0;
            beam.enabled = true;
            if (hum && hum.clip) hum.Play();
            if (cloak) cloak.Break();
            hands.SetLeftPose(FirstPersonHands.LeftPose.Beam);
        }

        public override void FireHeld(float dt)
        {
            if (!firing) return;
            // Energy is taken each frame as drainPerSecond·dt, which is 9 per second. A failed
            // spend stops the beam and plays a deny sound.
            if (!energy.TrySpend(drainPerSecond * dt)) { Stop(); AudioManager.PlayUI("ui_deny", 0.5f); return; }

            Vector3 start = ShotOrigin(0.18f, 0.14f);
            // Without a hit, the beam ends at full range along the view.
            Vector3 end = cam.transform.position + cam.transform.forward * range;
            GameObject hitPart = null;
            bool hasHit = false;
            Vector3 normal = Vector3.up;

            if (Aim(out RaycastHit hit, range))
            {
                end = hit.point; hasHit = true; normal = hit.normal;
                hitPart = Disintegrator.Resolve(hit.collider);

                NPCBrain npc = hit.collider.GetComponentInParent<NPCBrain>();
                // NPCs that are already stunned or carried are skipped, so the stun is not
                // reissued every frame.
                if (npc && npc.State != BrainState.Stunned && npc.State != BrainState.Carried)
                    GameActions.Stun(npc, end, cam.transform.forward, 8f);
                IDamageable dmg = hit.collider.GetComponentInParent<IDamageable>();
                if (dmg != null && dmg.CanTakeDamage)
                {
                    // Example: at 70 damage per second and 60 fps, about 1.17 builds up per frame,
                    // and roughly 7 is applied at once each time dmgTimer runs out. The timer is
                    // not reset on a target change, so a new target can take damage on its first
                    // frame.
                    if (dmg != dmgTarget) { dmgTarget = dmg; dmgPending = 0; }
                    dmgPending += damagePerSecond * dt;
                    dmgTimer -= dt;
                    if (dmgTimer <= 0) { dmgTimer = 0.1f; Damageables.Apply(dmg, dmgPending); dmgPending = 0; }
                    aimHint = "BURN!";
                }
            }

            beam.SetPosition(0, start);
            beam.SetPosition(1, end);
            if (Net.Net.IsMultiplayer && Net.Net.LocalPlayer) Net.Net.LocalPlayer.SetLaser(true, end);

            sparkTimer -= dt;
            if (hasHit && sparkTimer <= 0f)
            {
                sparkTimer = 0.035f;
                // A burst fires every 0.035 s: 5 sparks when the last damage target can still take
                // damage, 3 otherwise.
                ImpactSparks.Emit(end, normal, (dmgTarget != null && dmgTarget.CanTakeDamage) ? 5 : 3, Color);
            }
            // The beam width flickers between 0.045 and 0.075.
            beam.widthMultiplier = 0.06f + Mathf.Sin(Time.time * 60f) * 0.015f;
            tipLight.transform.position = end;
            tipLight.intensity = 3f + Random.value;

            hands.AddRecoil(new Vector3(Random.Range(-0.002f, 0.002f), 0.002f, -0.004f), 0.05f);

            noiseTimer -= dt;
            if (noiseTimer <= 0f)
            {
                noiseTimer = 0.5f;
                // Noise is raised at the player every 0.5 s with a 9 m radius.
                GameActions.Noise(pc.transform.position, 9f, NoiseKind.Weapon, pc.gameObject, true);
            }

            if (hitPart != heatTarget)
            {
                heatTarget = hitPart; heat = 0;
            }
            // With nothing meltable under the beam, heat stays at 0 and the frame ends here.
            if (!hitPart) return;
            heat += dt;
            // The percentage is heat over melt time; with a melt time of 2 s, 0.5 s of heating
            // shows 25%.
            aimHint = $"Melting... {Mathf.RoundToInt(100f * heat / Disintegrator.MeltTime(hitPart))}%";
            if (heat >= Disintegrator.MeltTime(hitPart))
            {
                // The server melts the part directly, while a client sends the part's path by RPC.
                // Heat is cleared afterwards so the next part starts fresh.
                if (Net.Net.IsServer) Disintegrator.MeltServer(hitPart);
                else if (Net.Net.LocalPlayer) Net.Net.LocalPlayer.MeltRpc(Disintegrator.PathOf(hitPart));
                Rumble.Pulse(0.4f, 0.8f, 0.2f);
                pc.AddLookKick(1.5f, Random.Range(-0.5f, 0.5f));
                heatTarget = null; heat = 0;
            }
        }

        public override void FireUp() => Stop();
        public override void Cancel() => Stop();

        public override void OnUnequip() { Stop(); base.OnUnequip(); }

        private void Stop()
        {
            // The guard keeps repeated calls from FireUp, Cancel and OnUnequip from restarting the
            // cooldown or sending another network message.
            if (!firing) return;
            firing = false;
            lastUse = Time.time;
            if (Net.Net.IsMultiplayer && Net.Net.LocalPlayer) Net.Net.LocalPlayer.SetLaser(false, Vector3.zero);
            heatTarget = null;
            beam.enabled = false;
            tipLight.intensity = 0f;
            if (hum) hum.Stop();
            hands.SetLeftPose(FirstPersonHands.LeftPose.Down);
        }
    }
}
