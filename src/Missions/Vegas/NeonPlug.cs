/*
 * Holds a sign in a powered state: its arm waves, its rigidbody is kinematic and its prop can't be
 * beamed. Every 0.2 s it looks for an EMP within empRange of a point two units above the sign.
 * Finding one calls Unplug, which swaps emissive materials to darkMaterial, turns off the lights
 * and flips the powered-state objects, and after that the arm droops. NeonSignObjective completes
 * once every target is abducted.
 */
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Net;
using AlienGame.Weapons;
using UnityEngine;

// Lucky Lou's HIGH VOLTAGE sign. While powered its arm waves and the prop can't be beamed.
// An EMP going off near the sign unplugs it: the neon and lights go dark, the arm droops,
// the sign body is handed to physics and the prop becomes beamable.

namespace AlienGame.Missions.Vegas
{
    public class NeonPlug : MonoBehaviour
    {
        public BeamableProp prop;
        public Rigidbody body;
        [Tooltip("Renderers whose neon goes dark when unplugged")]
        public Renderer[] neon;
        public Material darkMaterial;
        public Light[] lights;
        [Tooltip("Waving arm (stops and droops)")]
        public Transform arm;
        public float waveSpeed = 2.2f, waveAmplitude = 22f;
        [Tooltip("Shown while powered (the HIGH VOLTAGE warning) / when unplugged (sparks, 'beam me up' hint)")]
        public GameObject[] showWhilePowered, showWhenUnplugged;
        public float empRange = 14f;

        public bool Powered { get; private set; } = true;
        float scanTimer, droop;
        Quaternion armBase;

        void Awake()
        {
            // armBase is captured before the first wave, so both waving and drooping rotate
            // relative to the authored pose.
            if (arm) armBase = arm.localRotation;
            SetPowered(true);
        }

        void SetPowered(bool on)
        {
            Powered = on;
            if (prop) prop.beamable = !on;
            // Remote clients leave the body alone. Rotation about X and Z stays frozen in both
            // states, so the freed sign can't tip over.
            if (body && !Net.Net.IsRemoteClient)
            {
                body.isKinematic = on;
                body.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
            }
            if (showWhilePowered != null) foreach (var g in showWhilePowered) if (g) g.SetActive(on);
            if (showWhenUnplugged != null) foreach (var g in showWhenUnplugged) if (g) g.SetActive(!on);
        }

        void Update()
        {
            if (Powered)
            {
                if (arm) arm.localRotation = armBase * Quaternion.Euler(0, 0, Mathf.Sin(Time.time * waveSpeed) * waveAmplitude);
                scanTimer -= Time.deltaTime;
                if (scanTimer <= 0)
                {
                    scanTimer = 0.2f;
                    // The first EMP in range unplugs the sign and ends the scan.
                    foreach (var e in FindObjectsByType<EmpInstance>(FindObjectsSortMode.None))
                        if (e && Vector3.Distance(e.transform.position, transform.position + Vector3.up * 2) < empRange) { Unplug(); break; }
                }
            }
            else if (arm && droop < 1f)
            {
                // droop reaches 1 in about 1.4 s. As the Slerp weight grows, the arm settles at
                // −70° about local Z.
                droop = Mathf.Min(1f, droop + Time.deltaTime * 0.7f);
                arm.localRotation = Quaternion.Slerp(arm.localRotation, armBase * Quaternion.Euler(0, 0, -70f), droop);
            }
        }

        void Unplug()
        {
            SetPowered(false);
            if (neon != null && darkMaterial)
                foreach (var r in neon)
                {
                    if (!r) continue;
                    // sharedMaterials returns a copy, so the edited array must be assigned back.
                    // Only slots whose material name starts with "EM_" are replaced.
                    var mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++) if (mats[i] && mats[i].name.StartsWith("EM_")) mats[i] = darkMaterial;
                    r.sharedMaterials = mats;
                }
            if (lights != null) foreach (var l in lights) if (l) l.enabled = false;
            AudioManager.PlayLocal("zap", transform.position + Vector3.up * 4, 1f, 40f);
            AudioManager.PlayLocal("power_on", transform.position + Vector3.up * 4, 0.6f, 40f);
            // Only the server broadcasts the toast, while the sounds play on each instance that
            // runs Unplug.
            if (Net.Net.IsServer) Toasts.All("Lucky Lou's neon fizzled out! He's unplugged: beam him up!");
        }
    }

    /// <summary>Beam Lou up to the mothership AFTER unplugging his sign.</summary>
    public class NeonSignObjective : AbductObjective
    {
        public NeonPlug plug;
        public override string DisplayText =>
            Completed || !plug || !plug.Powered ? description : description + " (EMP him first!)";

        void Update()
        {
            // An empty target list never completes, and a single missing or unabducted target
            // holds completion back.
            if (Completed || !Net.Net.IsServer || targets.Count == 0) return;
            foreach (var t in targets) if (!t || !t.IsAbducted) return;
            Complete();
        }
    }
}
