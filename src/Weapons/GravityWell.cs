/*
 * Throws an orb that pulls loose physics objects toward it and holds nearby humans in an orbit
 * around it. FireDown checks the cooldown and energy, works out a start point and launch velocity
 * from the camera, and hands both to GameActions.Gravity. SpawnServer builds the orb through
 * GravityInstance.Spawn with logic set. The orb's coroutine waits for it to settle, freezes it,
 * and raises a glowing halo with a light and a hum. Only a logic instance gathers bodies and NPCs,
 * stuns them and counts the stuns. Every instance then animates for Duration seconds before it
 * releases everything and destroys itself.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Core;
using AlienGame.AI;
using AlienGame.Net;
using AlienGame.Stealth;
using AlienGame.Audio;
using AlienGame.Missions;
using UnityEngine;

namespace AlienGame.Weapons
{
    /// <summary>
    /// Throw a mini black hole: a glowing orb that, once it settles, sucks loose objects toward it
    /// and lifts the humans within its reach into an orbit around it. Costs a chunk of energy.
    /// </summary>
    public class GravityWell : WeaponBase
    {
        public override string Id => "gravity";
        public override string DisplayName => "Gravity Well";
        public override string Description => "Throw a mini black hole that sucks everything in.";
        public override Color Color => new Color(0.75f, 0.45f, 1f);
        public override string Icon => "GW";
        public override float Cooldown => 8f;

        public float energyCost = 45f;

        public override void FireDown()
        {
            // A failed cooldown check plays the deny sound, but a failed Spend returns silently.
            if (!Ready) { AudioManager.PlayUI("ui_deny", 0.3f); return; }
            if (!Spend(energyCost)) return;
            lastUse = Time.time;
            hands.PlayReach();
            hands.AddRecoil(new Vector3(0, 0.02f, -0.07f), 1.2f);
            Vector3 start = cam.transform.position + cam.transform.forward * 0.6f;
            // The throw adds half the player's velocity to the aim direction. Standing still and
            // looking level gives 12 m/s forward and 2 m/s up.
            Vector3 vel = cam.transform.forward * 12f + Vector3.up * 2f + pc.Velocity * 0.5f;
            GameActions.Gravity(start, vel);
        }

        /// <summary>Server: spawn a well (host or online client proxy).</summary>
        public static void SpawnServer(Vector3 pos, Vector3 vel) => GravityInstance.Spawn(pos, vel, true);
    }

    /// <summary>The thrown orb: rolls/flies to where it lands, then opens a well for a few seconds.</summary>
    public class GravityInstance : MonoBehaviour
    {
        /// <summary>
        /// This is the capture radius for the one OverlapSphere pass in Run. Bodies and NPCs that
        /// come within range later are never added.
        /// </summary>
        public const float Radius = 7f;
        public const float Duration = 4.5f;
        /// <summary>
        /// When false, both lists stay empty, so the loop only animates the halo and no gameplay
        /// effect happens.
        /// </summary>
        bool logic;

        public static void Spawn(Vector3 pos, Vector3 vel, bool logic)
        {
            var orb = MaterialLibrary.Prim(PrimitiveType.Sphere, "GravityOrb", null, pos, Vector3.one * 0.18f,
                new Color(0.2f, 0.05f, 0.3f), true, 0.012f);
            orb.layer = 13;
            var rb = orb.AddComponent<Rigidbody>();
            rb.mass = 0.5f;
            rb.linearVelocity = vel;
            var inst = orb.AddComponent<GravityInstance>();
            inst.logic = logic;
            // The coroutine runs on the orb itself, so destroying the orb at the end of Run also
            // ends it.
            inst.StartCoroutine(inst.Run(rb));
        }

        IEnumerator Run(Rigidbody rb)
        {
            // For 0.9 s the orb flies and falls under physics. After that it is made kinematic so
            // it stays in place.
            yield return new WaitForSeconds(0.9f);       // let it touch down
            rb.isKinematic = true;
            // The well's centre is raised 1.2 m above the landing spot. Everything after this
            // works from that point.
            Vector3 center = transform.position + Vector3.up * 1.2f;
            transform.position = center;
            var haloMat = MaterialLibrary.BeamInstance(new Color(1.2f, 0.4f, 2.5f, 0.9f), 20f, -4f, 1.5f);
            haloMat.SetFloat("_VerticalFade", 0f);
            var halo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The halo's collider is removed so that the halo does not push bodies away as they
            // are pulled in.
            MaterialLibrary.SafeDestroy(halo.GetComponent<Collider>());
            halo.transform.position = center;
            halo.transform.localScale = Vector3.one * 1.4f;
            halo.GetComponent<Renderer>().sharedMaterial = haloMat;
            var light = new GameObject("WellLight").AddComponent<Light>();
            light.transform.position = center;
            light.type = LightType.Point;
            light.color = new Color(0.7f, 0.3f, 1f);
            light.range = 8f;
            light.intensity = 4f;
            // the well's hum lives on the halo; cleaned up with it
            var hum = AudioManager.CreateLoop("gravity_loop", halo.transform, 1f, true);
            if (hum && hum.clip) hum.Play();

            var bodies = new List<Rigidbody>();
            var npcs = new List<NPCBrain>();
            if (logic)
            {
                NoiseSystem.EmitLocal(center, 9f, NoiseKind.Impact, null, false);
                foreach (var col in Physics.OverlapSphere(center, Radius, ~0, QueryTriggerInteraction.Ignore))
                {
                    // A body with several colliders is added only once. The orb's own body and
                    // kinematic bodies are skipped.
                    if (col.attachedRigidbody && !col.attachedRigidbody.isKinematic && col.attachedRigidbody != rb
                        && !bodies.Contains(col.attachedRigidbody)) bodies.Add(col.attachedRigidbody);
                    var npc = col.GetComponentInParent<NPCBrain>();
                    if (npc && !npcs.Contains(npc) && npc.CanBeam) npcs.Add(npc);
                }
                foreach (var n in npcs)
                {
                    // The 10.5 s stun lasts longer than the 0.9 s settle plus the 4.5 s Duration,
                    // so it is still active when EndBeam releases the NPC.
                    n.Stun(10.5f, center, Vector3.zero);
                    n.BeginBeam();
                }
                // The stun counter grows by the number of humans caught, once per well.
                if (npcs.Count > 0 && MissionController.Instance) MissionController.Instance.StunsUsed += npcs.Count;
            }

            float t = 0f;
            while (t < Duration)
            {
                t += Time.deltaTime;
                halo.transform.localScale = Vector3.one * (1.4f + Mathf.Sin(t * 12f) * 0.15f);
                halo.transform.Rotate(0, 300f * Time.deltaTime, 0);
                foreach (var b in bodies)
                {
                    if (!b) continue;
                    Vector3 toC = center - b.worldCenterOfMass;
                    Vector3 swirl = Vector3.Cross(Vector3.up, toC).normalized * 3f;
                    // The target velocity is three times the vector to the centre, plus a 3 m/s
                    // sideways swirl around the vertical axis. A body 5 m away aims for 15 m/s
                    // inward. Lerping by deltaTime*4 eases toward that target instead of snapping
                    // to it.
                    b.linearVelocity = Vector3.Lerp(b.linearVelocity, toC * 3f + swirl, Time.deltaTime * 4f);
                }
                for (int i = 0; i < npcs.Count; i++)
                {
                    var npc = npcs[i];
                    if (!npc) continue;
                    // The NPCs are spaced evenly around the circle. With three NPCs the offsets
                    // are 0, 2π/3 and 4π/3, and all of them turn at 2.5 rad/s.
                    float a = t * 2.5f + i * Mathf.PI * 2f / npcs.Count;
                    // The orbit radius is 1.3 m, with a vertical bob of up to 0.52 m, centred 0.9
                    // m above the well's centre.
                    Vector3 target = center + new Vector3(Mathf.Cos(a), 0.4f * Mathf.Sin(t * 3f + i), Mathf.Sin(a)) * 1.3f + Vector3.up * 0.9f;
                    npc.BeamTick(target, Time.deltaTime);
                }
                yield return null;
            }
            foreach (var npc in npcs) if (npc) npc.EndBeam(Vector3.zero);
            // Freed bodies get a random velocity of up to 2 m/s, which scatters them instead of
            // leaving them hanging.
            foreach (var b in bodies) if (b) b.linearVelocity = Random.insideUnitSphere * 2f;
            AudioManager.PlayLocal("gravity_end", center, 0.9f, 30f);
            Destroy(halo);
            Destroy(light.gameObject);
            Destroy(gameObject);
        }
    }
}
