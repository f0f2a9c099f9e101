/*
 * Drives a pump with two conditions, Regulated (the regulator station is solved) and Plugged (a
 * boulder has settled at the intake), and plays its overload effects once the linked objective
 * completes. Where Net.IsServer is true, Update snaps the first resting boulder near the intake
 * into place and locks it. Every instance animates the piston faster as the conditions are met.
 * Overload runs once, the first time objective.Completed is seen, and then alarm and geyser lights
 * flicker each frame.
 */
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Minigames;
using AlienGame.Net;
using AlienGame.Weapons;
using System.Collections.Generic;
using UnityEngine;

namespace AlienGame.Missions.Volcano
{
    // Magma Plumbing: two jobs at the cooling pump. A boulder has to jam the coolant
    // intake and the pressure regulator panel has to be solved. Once the objective
    // completes, the pump overloads.
    public class MagmaPump : MonoBehaviour
    {
        public MinigameStation regulator;
        public Transform intake;
        public List<Rigidbody> boulders = new List<Rigidbody>();
        public float intakeRadius = 1.7f;
        public Objective objective;

        [Header("FX")]
        public Transform piston;
        public Light[] alarmLights;
        public ParticleSystem geyser;
        public Light geyserLight;
        public Renderer coolantGlow;          // off once the intake is plugged

        private bool plugged, overloaded;
        private Vector3 pistonHome;
        private float pistonPhase;

        public bool Regulated => regulator && regulator.IsSolved;
        /// <summary>
        /// Remote clients never set plugged here, so they infer it from a boulder sitting near the
        /// intake.
        /// </summary>
        public bool Plugged => plugged || (AlienGame.Net.Net.IsRemoteClient && NearIntake() != null);

        private void Start()
        {
            if (piston) pistonHome = piston.localPosition;
            if (alarmLights != null) foreach (var l in alarmLights) if (l) l.enabled = false;
            if (geyserLight) geyserLight.enabled = false;
        }

        /// <summary>
        /// Returns the first active boulder, in list order, whose centre of mass lies within
        /// intakeRadius of the intake.
        /// </summary>
        private Rigidbody NearIntake()
        {
            if (!intake) return null;
            foreach (var b in boulders)
            {
                if (!b || !b.gameObject.activeInHierarchy) continue;
                if ((b.worldCenterOfMass - intake.position).magnitude < intakeRadius) return b;
            }
            return null;
        }

        private void Update()
        {
            if (AlienGame.Net.Net.IsServer && !plugged)
            {
                Rigidbody near = NearIntake();
                // useGravity being off counts as held in PropHome, so a boulder still carried does
                // not count; below 1.5 m/s it is treated as resting.
                if (near && near.useGravity && near.linearVelocity.magnitude < 1.5f)
                {
                    plugged = true;
                    // Made kinematic and snapped onto the intake so it stays put as the plug.
                    near.isKinematic = true;
                    near.position = intake.position;
                    near.transform.position = intake.position;
                    var prop = near.GetComponent<BeamableProp>();
                    if (prop) prop.beamable = false;
                    var home = near.GetComponent<PropHome>();
                    // Locks PropHome so the plug is not respawned for lying far from home.
                    if (home) home.locked = true;
                    Toasts.All(Regulated
                        ? "Boulder jammed in the coolant intake! The pump is overheating..."
                        : "Boulder jammed in the coolant intake! Now crank the pressure regulator.");
                    VolcanoSynth.PlayAt(VolcanoSynth.Sizzle(), intake.position, 0.9f, 30f);
                }
            }
            if (coolantGlow) coolantGlow.enabled = !Plugged;

            // mechanical pulsing, faster as it works up to failure
            float speed = overloaded ? 9f : (Regulated || Plugged ? 4.5f : 1.6f);
            pistonPhase += Time.deltaTime * speed;
            if (piston)
                piston.localPosition = pistonHome + Vector3.up * (Mathf.Sin(pistonPhase) * 0.55f - 0.3f);

            if (!overloaded && objective && objective.Completed) Overload();
            if (overloaded)
            {
                if (alarmLights != null)
                    for (int i = 0; i < alarmLights.Length; i++)
                        if (alarmLights[i])
                            alarmLights[i].intensity = 5f * Mathf.Max(0f, Mathf.Sin(Time.time * 7f + i * 1.6f));
                // Perlin noise flickers the geyser light between 9 and 12.
                if (geyserLight) geyserLight.intensity = 9f + 3f * Mathf.PerlinNoise(Time.time * 4f, 0f);
            }
        }

        private void Overload()
        {
            overloaded = true;
            if (alarmLights != null) foreach (var l in alarmLights) if (l) l.enabled = true;
            if (geyser)
            {
                var em = geyser.emission;
                em.enabled = true;
                geyser.Play();
            }
            if (geyserLight) geyserLight.enabled = true;
            VolcanoSynth.PlayAt(VolcanoSynth.Boom(), transform.position + Vector3.up * 4f, 1f, 90f);
            Rumble.Pulse(0.5f, 0.8f, 0.6f);
        }
    }
}
