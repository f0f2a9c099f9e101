using System.Collections;
using UnityEngine;
using AlienGame.AI;
using AlienGame.Core;
using AlienGame.Player;
using AlienGame.Net;
using AlienGame.Stealth;
using AlienGame.Audio;

namespace AlienGame.Weapons
{
    /// <summary>
    /// Loud, crude and it works. The Switch turns it fully automatic and gives it a 64-round drum.
    /// Hitscan; the server is the only thing that can score a kill. Clients trace and spark locally.
    /// </summary>
    public class EarthlingPistol : WeaponBase
    {
        public const string WeaponId = "pistol";
        public const string SwitchUpgrade = "auto_switch";
        public const float AutoRate = 16f;                   // rounds a second with the Switch
        public const int BaseMag = 12;
        public const int DrumMag = 64;

        public float range = 60f;
        public float damage = 34f;
        public float bossDamage = 30f;

        /// <summary>
        /// Starts at the 12-round base; Init resets it to the drum size when the Switch is owned.
        /// </summary>
        public int Ammo { get; private set; } = BaseMag;
        float autoClock;
        LineRenderer tracer;
        Light flash;
        bool reloading;
        public bool Reloading => reloading;

        public override string Id => WeaponId;
        public override string DisplayName => "Earthling Pistol";

        public override string Description => FullAuto
            ? "Fitted with THE SWITCH: fully automatic, 16 rounds a second, 64-round drum. Hold to fire; right-click reloads."
            : "A primitive human weapon. Loud, crude... and it actually hurts people. 12 rounds; right-click reloads.";

        public override Color Color => new Color(1f, 0.82f, 0.45f);
        public override string Icon => "EP";

        /// <summary>
        /// Read live from the save, so buying the upgrade changes rate and magazine size without
        /// re-equipping.
        /// </summary>
        public bool FullAuto => GameManager.Instance && GameManager.Instance.Save.HasUpgrade(SwitchUpgrade);
        public override float Cooldown => FullAuto ? 1f / AutoRate : 0.28f;
        public int MagSize => FullAuto ? DrumMag : BaseMag;

        public override string AimHint
        {
            get
            {
                if (reloading) return "Reloading...";
                if (Ammo == 0) return "Empty! (right-click to reload)";
                return aimHint;
            }
        }
        string aimHint;

        public override void Init(PlayerController controller, Camera camera, FirstPersonHands h)
        {
            base.Init(controller, camera, h);
            Ammo = MagSize;
            var fx = new GameObject("PistolFX");
            fx.transform.SetParent(transform, false);
            tracer = fx.AddComponent<LineRenderer>();
            tracer.positionCount = 2;
            tracer.widthMultiplier = 0.025f;
            var tm = MaterialLibrary.BeamInstance(new Color(3f, 2.4f, 1.2f, 1f), 1f, 0f, 2f);
            tm.SetFloat("_VerticalFade", 0f);                // a bullet streak isn't a drawn-up-the-screen laser
            tm.SetFloat("_BandSharpness", 0f);
            tracer.sharedMaterial = tm;
            tracer.enabled = false;
            flash = new GameObject("MuzzleFlash").AddComponent<Light>();
            flash.transform.SetParent(fx.transform, false);
            flash.type = LightType.Point;
            flash.range = 5f;
            flash.color = new Color(1f, 0.8f, 0.4f);
            flash.intensity = 0;
        }

        public override void Tick(float dt)
        {
            aimHint = null;
            if (!IsEquipped) return;
            if (AimFor<NPCBrain>(range, 0.15f, out _) != null) aimHint = "Shoot";
        }

        public override void FireDown()
        {
            // An empty press plays a deny sound and starts a reload instead of firing.
            if (!Ready || reloading) return;
            if (Ammo <= 0)
            {
                AudioManager.PlayUI("ui_deny", 0.5f);
                StartCoroutine(Reload());
                return;
            }
            // A fresh press resets the auto clock, so holding afterwards waits a full period
            // before the next round.
            autoClock = 0f;
            Shoot();
        }

        void Shoot()
        {
            Ammo--;
            // Set on every shot, auto ones included, so Ready tracks the most recent round.
            lastUse = Time.time;
            if (cloak) cloak.Break();

            Vector3 end = cam.transform.position + cam.transform.forward * range;
            NPCBrain agent = null;
            if (Aim(out var hit, range))
            {
                end = hit.point;
                agent = hit.collider.GetComponentInParent<NPCBrain>();
                if (agent) GameActions.Shoot(agent, damage, pc.transform.position);     // server-authoritative kill
                var dmg = hit.collider.GetComponentInParent<IDamageable>();             // boss
                if (dmg != null) Damageables.Apply(dmg, bossDamage);
                else if (hit.rigidbody && !agent) hit.rigidbody.AddForceAtPosition(cam.transform.forward * 8f, hit.point, ForceMode.Impulse);
                AudioManager.Play(agent ? "impact_metal" : "zap_hit", hit.point, 0.5f, 0.06f);
            }

            // Everyone else sees the shot with a proper tracer, and hears it.
            if (Net.Net.IsMultiplayer && Net.Net.LocalPlayer) Net.Net.LocalPlayer.TracerRpc(end, agent != null);
            GameActions.Noise(pc.transform.position, 26f, NoiseKind.Weapon, pc.gameObject, true);
            AudioManager.Play2D("impact_metal", 0.9f, 0.15f);
            AudioManager.Play2D("zap", 0.4f, 0.05f);
            Rumble.Pulse(0.45f, 0.8f, 0.1f);

            float rk = FullAuto ? 0.55f : 2.2f;
            hands.AddRecoil(new Vector3(0f, 0.03f, -0.09f) * (FullAuto ? 0.5f : 1f), rk);
            pc.AddLookKick(rk, Random.Range(-0.6f, 0.6f) * (FullAuto ? 0.4f : 1f));
            StartCoroutine(Fx(end));

            // Reload on its own the moment the magazine runs dry.
            if (Ammo == 0) StartCoroutine(Reload());
        }

        public override void FireHeld(float dt)
        {
            // Resetting here means releasing during a reload doesn't leave owed time that fires
            // right after.
            if (!FullAuto || reloading || Ammo <= 0) { autoClock = 0f; return; }   // can't queue up shots while the drum's going in
            autoClock += dt;
            float period = 1f / AutoRate;
            if (autoClock < period) return;
            // Count how many shots are owed and cap them, so a lag spike doesn't dump a whole drum as one burst.
            int shots = Mathf.Min(Mathf.FloorToInt(autoClock / period), 4);
            // Example at 16 rps (0.0625 s period): 0.2 s owed gives 3 shots and 0.0125 s carried
            // over.
            autoClock -= shots * period;
            // Only after the 4-shot cap bites can the leftover still pass a period; it's dropped
            // rather than carried.
            if (autoClock > period) autoClock = 0f;
            for (int i = 0; i < shots && Ammo > 0 && !reloading; i++) Shoot();
        }

        public override void AltFireDown()
        {
            // A full magazine won't reload.
            if (!reloading && Ammo < MagSize) StartCoroutine(Reload());
        }

        IEnumerator Reload()
        {
            // Guards against two reloads running together, which the dry-fire and empty-shot paths
            // could both start.
            if (reloading) yield break;
            reloading = true;
            hands.SetLowered(true);
            AudioManager.Play2D("equip", 0.6f, 0.03f);
            yield return new WaitForSeconds(1.1f);
            // Refill uses MagSize at the end, so an upgrade bought during the reload gives the
            // drum.
            Ammo = MagSize;
            hands.SetLowered(false);
            AudioManager.Play2D("equip", 0.7f, 0.03f);
            reloading = false;
        }

        public override void OnUnequip()
        {
            base.OnUnequip();
            // A reload still ticking in the coroutine would put rounds back in after the pistol's been swapped out (the
            // weapon object is disabled, so the coroutine just pauses); finish it as a reload and drop it, cleanly.
            if (reloading) { reloading = false; Ammo = MagSize; hands.SetLowered(false); StopAllCoroutines(); }
        }

        IEnumerator Fx(Vector3 end)
        {
            // Each shot starts its own Fx; at 16 rps they overlap on the one tracer and flash, and
            // the newest one wins.
            Vector3 start = ShotOrigin(0.18f, 0.12f);
            tracer.enabled = true;
            tracer.SetPosition(0, start);
            tracer.SetPosition(1, end);
            flash.transform.position = start;
            flash.intensity = 6f;
            float t = 0f;
            while (t < 0.06f)
            {
                t += Time.deltaTime;
                flash.intensity = Mathf.Lerp(6f, 0f, t / 0.06f);
                yield return null;
            }
            tracer.enabled = false;
            flash.intensity = 0;
        }
    }
}
