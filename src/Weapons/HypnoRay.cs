/*
 * Hypnotizes by charge and hold. FireDown locks onto a hypnotizable target under aim. FireHeld
 * then adds charge while that same target stays under aim and draws a spiral from the hand to it.
 * Once charge reaches chargeTime, energy is spent, the target goes to GameActions.Hypnotize and it
 * is remembered as the minion. AltFireDown later commands that minion to a HypnoTask's stand point
 * or to a raycast hit point. StopCharge clears the charging state and its effects, and it runs on
 * release, cancel, target loss or completion.
 */
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Net;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Weapons
{
    public class HypnoRay : WeaponBase
    {
        public float range = 10f;
        public float chargeTime = 1.1f;
        public float energyCost = 30f;
        public float hypnoSeconds = 25f;

        public override string Id => "hypno";
        public override string DisplayName => "Hypno Ray";
        public override string Description => "Hold on a human to hypnotize. Right-click to command your new minion.";
        public override Color Color => new Color(1f, 0.45f, 1f);
        public override string Icon => "HR";
        public override float Cooldown => 1f;

        private LineRenderer spiral;
        private AudioSource warble;
        private IHypnotizable charging;
        private float charge;
        private IHypnotizable minion;
        private string aimHint;

        public override string AimHint => aimHint;
        /// <summary>
        /// Returns 0 when nothing is charging. It reaches 1 or more on the frame the charge
        /// completes.
        /// </summary>
        public float ChargeProgress => charging == null ? 0f : charge / chargeTime;

        public override void Init(PlayerController controller, UnityEngine.Camera camera, FirstPersonHands h)
        {
            base.Init(controller, camera, h);
            GameObject go = new GameObject("HypnoFX");
            go.transform.SetParent(transform, false);
            spiral = go.AddComponent<LineRenderer>();
            spiral.positionCount = 40; spiral.widthMultiplier = 0.035f;
            Material mat = MaterialLibrary.BeamInstance(new Color(2.0f, 0.6f, 2.2f, 0.8f), 8f, 4f, 1.4f);
            mat.SetFloat("_UVAxis", 1f); mat.SetFloat("_VerticalFade", 0f);
            spiral.sharedMaterial = mat;
            spiral.enabled = false;
            warble = AudioManager.CreateLoop("hypno_loop", transform, 0.5f, false);
        }

        /// <summary>
        /// The cast to Object uses Unity's existence check. A destroyed minion still looks non-null
        /// as an interface reference, so a plain null test would not catch it.
        /// </summary>
        private bool MinionValid => minion != null && minion as Object && minion.IsHypnotized;

        public override void Tick(float dt)
        {
            aimHint = null;
            if (!IsEquipped) return;
            if (charging == null)
            {
                // The hypnotize hint takes priority over the command hint. While a charge is under
                // way, no hint is shown.
                IHypnotizable t = AimFor<IHypnotizable>(range, 0.3f, out _);
                if (t != null && t.CanHypnotize) { aimHint = "Hold " + InputHints.Label(HintAction.Fire) + ": Hypnotize"; return; }
                if (MinionValid)
                {
                    HypnoTask task = AimFor<HypnoTask>(30f, 0.3f, out _);
                    aimHint = task != null ? InputHints.Label(HintAction.AltFire) + ": Command → " + task.taskName
                                           : InputHints.Label(HintAction.AltFire) + ": Send minion here";
                }
            }
        }

        public override void FireDown()
        {
            if (!Ready) return;
            IHypnotizable t = AimFor<IHypnotizable>(range, 0.3f, out _);
            if (t == null || !t.CanHypnotize) { AudioManager.PlayUI("ui_deny", 0.3f); return; }
            charging = t; charge = 0f; spiral.enabled = true;
            hands.SetLeftPose(FirstPersonHands.LeftPose.Cast);
            if (warble && warble.clip) warble.Play();
        }

        public override void FireHeld(float dt)
        {
            if (charging == null) return;
            // The aim radius widens to 0.45, from 0.3 on press, so small drift does not break the
            // charge. Losing or destroying the target stops it.
            IHypnotizable t = AimFor<IHypnotizable>(range, 0.45f, out _);
            if (t != charging || !(charging as Object)) { StopCharge(); return; }
            charge += dt;
            DrawSpiral(charging.transform.position + Vector3.up * 1.5f);
            // The pitch rises from 0.8 to 1.4 over a full charge.
            if (warble) warble.pitch = 0.8f + ChargeProgress * 0.6f;
            if (charge >= chargeTime)
            {
                // If energy is short when the charge completes, the charge still ends with no
                // effect and no cooldown, and the player must press again.
                if (Spend(energyCost))
                {
                    GameActions.Hypnotize(charging, hypnoSeconds);
                    minion = charging;
                    AudioManager.Play("hypno_done", charging.transform.position, 0.8f, 0.06f, 30f);
                    lastUse = Time.time;
                }
                StopCharge();
            }
        }

        public override void FireUp() => StopCharge();

        public override void AltFireDown()
        {
            if (!MinionValid) { AudioManager.PlayUI("ui_deny", 0.3f); return; }
            HypnoTask task = AimFor<HypnoTask>(30f, 0.3f, out _);
            // A HypnoTask within 30 units takes priority over a plain hit point. If neither is
            // hit, nothing happens and no sound plays.
            if (task) { GameActions.Command(minion, task.StandPoint, task); AudioManager.Play2D("hypno_command", 0.6f, 0.03f); return; }
            if (Aim(out RaycastHit hit, 30f)) { GameActions.Command(minion, hit.point, null); AudioManager.Play2D("hypno_command", 0.6f, 0.03f); }
        }

        public override void Cancel() => StopCharge();

        private void StopCharge()
        {
            charging = null; charge = 0f;
            spiral.enabled = false;
            hands.SetLeftPose(FirstPersonHands.LeftPose.Down);
            if (warble) warble.Stop();
        }

        private void DrawSpiral(Vector3 target)
        {
            // The helix is drawn in a plane around the beam. "across" is horizontal and
            // perpendicular to the beam, and "along" is perpendicular to both.
            Vector3 a = ShotOrigin(-0.2f, 0.12f), b = target - a;
            Vector3 across = Vector3.Cross(b.normalized, Vector3.up).normalized;
            Vector3 along = Vector3.Cross(across, b.normalized);
            int n = spiral.positionCount;
            for (int i = 0; i < n; i++)
            {
                // u runs from 0 to 1 along the beam. The radius is 0 at both ends and peaks
                // mid-beam at 0.12·(0.5+progress), which is 0.06 at the start of a charge and 0.18
                // when it is full. Subtracting time from the angle makes the coils appear to
                // travel.
                float u = i / (float)(n - 1);
                float ang = u * 14f - Time.time * 12f;
                float r = 0.12f * Mathf.Sin(u * Mathf.PI) * (0.5f + ChargeProgress);
                spiral.SetPosition(i, a + b * u + (across * Mathf.Cos(ang) + along * Mathf.Sin(ang)) * r);
            }
        }
    }
}
