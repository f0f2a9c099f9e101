using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Weapons
{
    /// <summary>
    /// The Mownarch's leaf blower, won from the Mower. Hold fire to blow a gale down the aim: the
    /// host's GustInstance knocks over anyone in the cone and shoves loose props, while this
    /// machine shows the streaming leaves. Drains energy while held.
    /// </summary>
    public class LeafBlower : WeaponBase
    {
        public const string WeaponId = "blower";
        /// <summary>Seconds between gusts while the trigger is held.</summary>
        public const float GustInterval = 0.22f;
        public float drainPerSecond = 18f;

        bool blowing;
        float nextGust;

        public override string Id => WeaponId;
        public override string DisplayName => "Leaf Blower";
        public override string Description => "Hold to blow a gale: humans in front of you go flying off their feet and loose junk gets swept away.";
        public override Color Color => new Color(0.55f, 0.9f, 0.3f);
        public override string Icon => "LB";
        public override float Cooldown => 0.4f;

        public override void FireDown()
        {
            if (!Ready || !energy.Has(drainPerSecond * GustInterval)) { AudioManager.PlayUI("ui_deny", 0.4f); return; }
            blowing = true;
            nextGust = 0f;
            if (cloak) cloak.Break();
            hands.SetLeftPose(FirstPersonHands.LeftPose.Beam);
        }

        public override void FireHeld(float dt)
        {
            if (!blowing) return;
            // Running dry stops the blower, which starts the cooldown.
            if (!energy.TrySpend(drainPerSecond * dt)) { Stop(); AudioManager.PlayUI("ui_deny", 0.5f); return; }
            nextGust -= dt;
            if (nextGust > 0f) return;
            nextGust = GustInterval;

            Vector3 origin = ShotOrigin(0.18f, 0.14f);
            Vector3 dir = cam.transform.forward;
            // The leaves play here at once; other machines get them through FxKind.Gust.
            GustInstance.Visual(origin, dir);
            GameActions.Gust(origin, dir);
            AudioManager.Play2D("emp", 0.25f, 0.12f);
            hands.AddRecoil(new Vector3(0, 0.004f, -0.02f), 0.3f);
            Rumble.Pulse(0.35f, 0.15f, 0.1f);
        }

        public override void FireUp() => Stop();
        public override void Cancel() => Stop();
        public override void OnUnequip() { Stop(); base.OnUnequip(); }

        void Stop()
        {
            if (!blowing) return;
            blowing = false;
            lastUse = Time.time;
            hands.SetLeftPose(FirstPersonHands.LeftPose.Down);
        }
    }
}
