using AlienGame.Core;
using AlienGame.AI;
using AlienGame.Net;
using AlienGame.Stealth;
using AlienGame.Audio;
using UnityEngine;

namespace AlienGame.Weapons
{
    /// <summary>
    /// Thrown noisy hologram that draws humans nearby over to check it out. At most two can be
    /// out at once; the decoy itself is spawned server-side.
    /// </summary>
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
            // The two-decoy cap is checked before energy, so a denied throw costs nothing.
            if (!Ready || DecoyInstance.ActiveCount >= 2) { AudioManager.PlayUI("ui_deny", 0.3f); return; }
            if (!Spend(energyCost)) return;
            // The cooldown starts only after a successful spend.
            lastUse = Time.time;
            hands.AddRecoil(new Vector3(0, 0.02f, -0.07f), 1.2f);
            hands.PlayReach();
            AudioManager.Play2D("throw", 0.6f, 0.03f);
            // Starts 0.6 m ahead of and 0.1 m below the eye.
            Vector3 start = cam.transform.position + cam.transform.forward * 0.6f - cam.transform.up * 0.1f;
            // Half the player's velocity carries over, and the 2.5 m/s upward part gives a lob.
            Vector3 vel = cam.transform.forward * throwSpeed + Vector3.up * 2.5f + pc.Velocity * 0.5f;
            GameActions.Decoy(start, vel);
        }

        /// <summary>Server: spawn a decoy (used by host and by the online proxy for clients).</summary>
        public static void SpawnServer(Vector3 pos, Vector3 vel) => DecoyInstance.Spawn(pos, vel, true);
    }
}
