/*
 * Single-shot weapon that shrinks the NPC under aim for duration seconds. Tick and FireDown use
 * the same aim of range 18 and radius 0.25, so the hint matches what a press will do. FireDown
 * rejects a missing or already-shrunk target with a deny sound. Otherwise it spends energy, breaks
 * the cloak, plays feedback and passes the target to GameActions.Shrink.
 */
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Weapons
{
    public class ShrinkRay : WeaponBase
    {
        public float range = 18f;
        public float energyCost = 30f;
        public float duration = 35f;

        public override string Id => "shrink";
        public override string DisplayName => "Shrink Ray";
        public override string Description => "Shrink a human to action-figure size.";
        public override Color Color => new Color(1f, 0.55f, 0.3f);
        public override string Icon => "SH";
        public override float Cooldown => 1.5f;

        private string aimHint;

        public override string AimHint => aimHint;

        public override void Tick(float dt)
        {
            aimHint = null;
            if (!IsEquipped) return;
            NPCBrain b = AimFor<NPCBrain>(range, 0.25f, out _);
            if (b && !b.IsShrunk) aimHint = "Shrink";
        }

        public override void FireDown()
        {
            if (!Ready) return;
            NPCBrain b = AimFor<NPCBrain>(range, 0.25f, out _);
            if (!b || b.IsShrunk) { AudioManager.PlayUI("ui_deny", 0.3f); return; }
            // An energy failure returns silently before lastUse is set, so the cooldown starts
            // only after a successful shot.
            if (!Spend(energyCost)) return;
            lastUse = Time.time;
            if (cloak) cloak.Break();
            hands.AddRecoil(new Vector3(0, 0.02f, -0.05f), 1f);
            Rumble.Pulse(0.2f, 0.5f, 0.15f);
            AudioManager.Play2D("shrink", 0.8f, 0.03f);
            GameActions.Shrink(b, duration);
        }
    }
}
