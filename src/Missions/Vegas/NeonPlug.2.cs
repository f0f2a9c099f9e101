/*
 * Drives a neon sign that waves its arm while powered. While powered, it scans five times a second
 * for any EmpInstance within empRange of a point 2 units above the sign. The first one found calls
 * Unplug, which makes the sign beamable and non-kinematic and darkens its emissive materials and
 * lights. The arm then droops. Nothing in this component restores power after Awake.
 */
using UnityEngine;
using AlienGame.Net;
using AlienGame.Audio;
using AlienGame.Weapons;

namespace AlienGame.Missions.Vegas
{
    // Lucky Lou's neon sign: an EMP burst near the plug shorts it — the letters go dark, the
    // waving arm droops — and the sign becomes beamable.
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
        public float waveSpeed = 2.2f;
        public float waveAmplitude = 22f;
        public float empRange = 14f;
        public bool Powered { get; private set; } = true;
        [Tooltip("Shown while powered (the HIGH VOLTAGE warning) / when unplugged (sparks, 'beam me up' hint)")]
        public GameObject[] showWhilePowered;
        [Tooltip("Shown while powered (the HIGH VOLTAGE warning) / when unplugged (sparks, 'beam me up' hint)")]
        public GameObject[] showWhenUnplugged;

        float scanTimer;
        float droop;
        Quaternion armBase;

        void Awake()
        {
            if (arm) armBase = arm.localRotation;
            // Applies the powered state at startup, so beamable, physics and the shown objects
            // start in a consistent state.
            SetPowered(true);
        }

        void SetPowered(bool on)
        {
            Powered = on;
            // The prop can be beamed only while unpowered.
            if (prop) prop.beamable = !on;
            // Remote clients leave the rigidbody alone.
            if (body && !Net.Net.IsRemoteClient)
            {
                // Kinematic while powered; in both states, X and Z rotation stay frozen so the
                // sign stays upright.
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
                // Swings ±waveAmplitude degrees about local Z around the arm's starting rotation.
                if (arm) arm.localRotation = armBase * Quaternion.Euler(0, 0, Mathf.Sin(Time.time * waveSpeed) * waveAmplitude);
                scanTimer -= Time.deltaTime;
                if (scanTimer <= 0f)
                {
                    scanTimer = 0.2f;
                    // Distance is measured from 2 units above the pivot.
                    foreach (var e in FindObjectsByType<EmpInstance>(FindObjectsSortMode.None))
                        if (e && Vector3.Distance(e.transform.position, transform.position + Vector3.up * 2f) < empRange)
                        { Unplug(); return; }
                }
            }
            else if (arm && droop < 1f)
            {
                // droop reaches 1 in about 1.43 s.
                droop = Mathf.Min(1f, droop + Time.deltaTime * 0.7f);
                // Slerps from the current rotation by a rising fraction, so the arm eases into a
                // -70° hang.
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
                    var ms = r.sharedMaterials;
                    // Only materials whose names start with "EM_" are swapped; the array is edited
                    // and then assigned back to the renderer.
                    for (int i = 0; i < ms.Length; i++) if (ms[i] && ms[i].name.StartsWith("EM_")) ms[i] = darkMaterial;
                    r.sharedMaterials = ms;
                }
            if (lights != null) foreach (var l in lights) if (l) l.enabled = false;
            AudioManager.PlayLocal("zap", transform.position + Vector3.up * 4f, 1f, 40f);
            AudioManager.PlayLocal("power_on", transform.position + Vector3.up * 4f, 0.6f, 40f);
            // The sounds play on every instance that unplugs, but the toast is sent only by the
            // server.
            if (Net.Net.IsServer) Toasts.All("Lucky Lou's neon fizzled out! He's unplugged: beam him up!");
        }
    }
}
