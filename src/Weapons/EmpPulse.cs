using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using AlienGame.Core;
using AlienGame.AI;
using AlienGame.Missions;
using AlienGame.Net;
using AlienGame.Stealth;
using AlienGame.Player;
using AlienGame.Audio;

namespace AlienGame.Weapons
{
    /// <summary>Topples every human in the radius, kills lights and phones for 30s.
    /// The knockdowns and phones are handled on the server; an EMP on a client is a feedback ripple.</summary>
    public class EmpPulse : WeaponBase
    {
        public override string Id => "emp";
        public override string DisplayName => "EMP Pulse";
        public override string Description => "Knock everyone nearby off their feet, and kill lights and phones for 30 seconds.";
        public override Color Color => new Color(0.4f, 0.7f, 1f);
        public override string Icon => "EM";
        public override float Cooldown => 10f;
        public float energyCost = 40f;

        public override void FireDown()
        {
            if (!Ready) { AudioManager.PlayUI("ui_deny", 0.3f); return; }
            // Energy is spent only after the cooldown check, so a denied press costs nothing.
            if (!Spend(energyCost)) return;
            lastUse = Time.time;
            if (cloak) cloak.Break();
            hands.AddRecoil(new Vector3(0, 0.03f, -0.05f), 1.5f);
            hands.SetLeftPose(FirstPersonHands.LeftPose.Cast);
            hands.Invoke(nameof(FirstPersonHands.ResetLeft), 0.6f);
            Rumble.Pulse(0.7f, 0.4f, 0.35f);
            AudioManager.Play2D("emp", 0.9f, 0.03f);
            // Feedback plays locally before GameActions.Emp, which decides where the logic runs.
            GameActions.Emp(pc.transform.position + Vector3.up);
        }

        /// <summary>Server side of the pulse: spawns the sweep with its logic switched on.</summary>
        public static void PulseServer(Vector3 center)
        {
            // Only this server path passes logic true; other calls to Spawn are visual ripples.
            EmpInstance.Spawn(center, true);
        }
    }

    /// <summary>The sweep, the blackout window and the restore. Knockdowns and phones are only handled when logic is on.</summary>
    public class EmpInstance : MonoBehaviour
    {
        public const float Radius = 13f;
        public const float Duration = 30f;

        public static void Spawn(Vector3 center, bool logic)
        {
            var go = new GameObject("EMP") { transform = { position = center } };
            var inst = go.AddComponent<EmpInstance>();
            inst.StartCoroutine(inst.Run(center, logic));
        }

        IEnumerator Run(Vector3 center, bool logic)
        {
            // Blue ring sweeping out.
            var ring = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            MaterialLibrary.SafeDestroy(ring.GetComponent<Collider>());
            ring.transform.position = center;
            var mat = MaterialLibrary.BeamInstance(new Color(0.5f, 1.2f, 3f, 0.8f), Duration, 3f, 1.5f);
            mat.SetFloat("_VerticalFade", 0f);
            mat.SetFloat("_Fresnel", 3f);
            ring.GetComponent<Renderer>().sharedMaterial = mat;

            // Lights in range go dark; with logic on, the humans are knocked down and the phones go dead.
            var lightsOut = new List<Light>();
            var deadPhones = new List<PhoneSpot>();
            // Iterates a copy, so lights that register or unregister during the loop can't break
            // enumeration.
            foreach (var sl in StealthLight.All.ToArray())
            {
                // Lights already off are skipped, so overlapping pulses don't restore one that
                // another pulse or the level turned off.
                if (!sl.Light.enabled || Vector3.Distance(sl.transform.position, center) >= Radius) continue;
                sl.Light.enabled = false;               // plain toggle; it comes back the same way
                lightsOut.Add(sl.Light);
            }
            foreach (var n in FindObjectsByType<NPCBrain>(FindObjectsSortMode.None))
            {
                if (!n || !n.isActiveAndEnabled || Vector3.Distance(n.transform.position, center) > Radius) continue;
                // Without logic the ragdoll is cosmetic only, so clients never change NPC state.
                if (logic) n.EmpKnockdown(center, 1f);
                else Ragdoll.Play(n.transform, center, 1f, 4f, false);
            }
            if (logic)
            {
                foreach (var p in PhoneSpot.All)
                    if (!p.Disabled && Vector3.Distance(p.transform.position, center) < Radius) { p.Disabled = true; deadPhones.Add(p); }
                NoiseSystem.EmitLocal(center, Radius, NoiseKind.Impact);
                if (deadPhones.Count > 0) Toasts.All("Phone lines down!");
            }

            // Sweep.
            float t = 0f;
            while (t < 0.6f)
            {
                t += Time.deltaTime;
                // Scale is a diameter, so the sphere ends at exactly Radius.
                ring.transform.localScale = Vector3.one * Mathf.Lerp(0.5f, Radius * 2f, t / 0.6f);
                mat.SetFloat("_Intensity", Mathf.Lerp(1.5f, 0f, t / 0.6f));
                yield return null;
            }
            Destroy(ring);

            // Wait out Duration, then bring everything back.
            yield return new WaitForSeconds(Duration);
            foreach (var l in lightsOut)
                if (l) { l.enabled = true; AudioManager.PlayLocal("power_on", l.transform.position, 0.4f, 30f); }
            foreach (var p in deadPhones) if (p) p.Disabled = false;
            Destroy(gameObject);
        }
    }
}
