/*
 * Throwable decoy. FireDown checks the cooldown and DecoyInstance.ActiveCount, spends energy and
 * hands a throw position and velocity to GameActions.Decoy. SpawnServer creates the instance with
 * its logic flag set.
 */
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Weapons
{
    // Dobható holovetítő; egyszerre legfeljebb 2 lehet aktív.
    public class HologramDecoy : WeaponBase
    {
        public override string Id => "decoy";
        public override string DisplayName => "Holo Decoy";
        public override string Description => "Throw a noisy hologram. Humans can't resist checking it out.";
        public override Color Color => new Color(1f, 0.8f, 0.3f);
        public override string Icon => "HD";
        public override float Cooldown => 2.5f;
        public float energyCost = 25f;
        public float throwSpeed = 11f;

        public override void FireDown()
        {
            // The deny sound covers both the cooldown and the active-decoy cap. An energy failure
            // below returns silently and does not start the cooldown.
            if (!Ready || DecoyInstance.ActiveCount >= 2) { AudioManager.PlayUI("ui_deny", 0.3f); return; }
            if (!Spend(energyCost)) return;
            lastUse = Time.time;
            hands.AddRecoil(new Vector3(0, 0.02f, -0.07f), 1.2f);
            hands.PlayReach();
            AudioManager.Play2D("throw", 0.6f, 0.03f);
            // The throw starts 0.6 ahead of the camera and 0.1 below it. Its velocity is
            // throwSpeed forward, plus 2.5 up, plus half the player's velocity.
            Vector3 origin = cam.transform.position + cam.transform.forward * 0.6f - cam.transform.up * 0.1f;
            Vector3 vel = cam.transform.forward * throwSpeed + Vector3.up * 2.5f + pc.Velocity * 0.5f;
            GameActions.Decoy(origin, vel);
        }

        public static void SpawnServer(Vector3 pos, Vector3 vel) => DecoyInstance.Spawn(pos, vel, true);
    }
}
