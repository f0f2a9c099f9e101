/*
 * Throws a dark orb that rolls for a short time, then freezes in the air and for 4.5 seconds pulls
 * loose rigidbodies into a swirl and circles stunned NPCs around its center. FireDown only checks
 * cooldown and energy, then hands a start position and velocity to GameActions.Gravity. The effect
 * itself is built by GravityInstance.Spawn, which SpawnServer calls with the logic flag set. The
 * Run coroutine creates the halo, light and hum, and destroys the halo, the light and the orb when
 * the pull ends.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Stealth;
using UnityEngine;

namespace AlienGame.Weapons
{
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
            // The deny sound covers only the cooldown case; a failed Spend returns silently, and
            // lastUse is set only after energy is taken, so a failed throw does not start the
            // cooldown.
            if (!Ready) { AudioManager.PlayUI("ui_deny", 0.3f); return; } if (!Spend(energyCost)) return;
            lastUse = Time.time;
            hands.PlayReach();
            hands.AddRecoil(new Vector3(0, 0.02f, -0.07f), 1.2f);
            Vector3 origin = cam.transform.position + cam.transform.forward * 0.6f;
            // The launch speed is 12 along the view, plus 2 upward, plus half the player's own
            // velocity; a player standing still and looking level throws at 12 forward and 2 up.
            Vector3 vel = cam.transform.forward * 12f + Vector3.up * 2f + pc.Velocity * 0.5f;
            GameActions.Gravity(origin, vel);
        }

        public static void SpawnServer(Vector3 pos, Vector3 vel) => GravityInstance.Spawn(pos, vel, true);
    }

    public class GravityInstance : MonoBehaviour
    {
        public const float Radius = 7f;
        public const float Duration = 4.5f;
        /// <summary>
        /// Set only by Spawn. When it is false the instance gathers no bodies or NPCs, so its loops
        /// do nothing and only the visuals, the sound and the cleanup run.
        /// </summary>
        private bool logic;

        public static void Spawn(Vector3 pos, Vector3 vel, bool logic)
        {
            GameObject g = MaterialLibrary.Prim(PrimitiveType.Sphere, "GravityOrb", null, pos, Vector3.one * 0.18f,
                new Color(0.2f, 0.05f, 0.3f), true, 0.012f);
            g.layer = 13;
            Rigidbody rb = g.AddComponent<Rigidbody>();
            rb.mass = 0.5f;
            rb.linearVelocity = vel;
            GravityInstance gi = g.AddComponent<GravityInstance>();
            gi.logic = logic;
            // The coroutine runs on the orb's own component, so it lives as long as the orb.
            gi.StartCoroutine(gi.Run(rb));
        }

        private IEnumerator Run(Rigidbody rb)
        {
            // The orb flies freely for 0.9 s. It is then made kinematic and lifted 1.2 units, so
            // the well hovers above the spot where it came to rest.
            yield return new WaitForSeconds(0.9f); // gurul → megáll
            rb.isKinematic = true;
            Vector3 center = transform.position + Vector3.up * 1.2f;
            transform.position = center;

            Material beamMat = MaterialLibrary.BeamInstance(new Color(1.2f, 0.4f, 2.5f, 0.9f), 20f, -4f, 1.5f);
            beamMat.SetFloat("_VerticalFade", 0f);
            GameObject halo = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Removing the collider leaves the halo with no physical presence; it is only a
            // visual.
            MaterialLibrary.SafeDestroy(halo.GetComponent<Collider>());
            halo.transform.position = center;
            halo.transform.localScale = Vector3.one * 1.4f;
            halo.GetComponent<Renderer>().sharedMaterial = beamMat;
            Light lt = new GameObject("WellLight").AddComponent<Light>();
            lt.transform.position = center;
            lt.type = LightType.Point; lt.color = new Color(0.7f, 0.3f, 1f); lt.range = 8f; lt.intensity = 4f;
            AudioSource hum = AudioManager.CreateLoop("gravity_loop", halo.transform, 1f, true);
            if (hum && hum.clip) hum.Play();

            List<Rigidbody> bodies = new List<Rigidbody>();
            List<NPCBrain> npcs = new List<NPCBrain>();
            if (logic)
            {
                NoiseSystem.EmitLocal(center, 9f, NoiseKind.Impact, null, false);
                // The query covers every layer within Radius (7) and skips triggers. Each
                // rigidbody is listed once even if it owns several colliders, and kinematic bodies
                // and the orb's own body are left out.
                foreach (Collider c in Physics.OverlapSphere(center, Radius, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (c.attachedRigidbody && !c.attachedRigidbody.isKinematic && c.attachedRigidbody != rb && !bodies.Contains(c.attachedRigidbody))
                        bodies.Add(c.attachedRigidbody);
                    NPCBrain n = c.GetComponentInParent<NPCBrain>();
                    // NPCs are found through any child collider and are deduplicated. Only those
                    // whose CanBeam is true are taken.
                    if (n && !npcs.Contains(n) && n.CanBeam) npcs.Add(n);
                }
                // The stun lasts Duration + 6 = 10.5 s, which outlasts the 4.5 s pull.
                foreach (NPCBrain n in npcs) { n.Stun(Duration + 6f, center, Vector3.zero); n.BeginBeam(); }
                // The mission stun counter rises once per well, by the number of NPCs caught.
                if (npcs.Count > 0 && MissionController.Instance) MissionController.Instance.StunsUsed += npcs.Count;
            }

            float t = 0f;
            while (t < Duration)
            {
                t += Time.deltaTime;
                // The halo scale pulses between 1.25 and 1.55.
                halo.transform.localScale = Vector3.one * (1.4f + Mathf.Sin(t * 12f) * 0.15f);
                halo.transform.Rotate(0, 300f * Time.deltaTime, 0);
                foreach (Rigidbody b in bodies)
                {
                    if (!b) continue;
                    // The target velocity is three times the offset to the center plus a 3 m/s
                    // sideways push around the vertical axis. Lerping by 4·dt eases each body
                    // toward that velocity, so bodies spiral in instead of snapping. Example: a
                    // body 4 m east of the center has to = (-4,0,0) and ortho = (0,0,3), so its
                    // target velocity is (-12,0,3).
                    Vector3 to = (center - b.worldCenterOfMass);
                    Vector3 ortho = Vector3.Cross(Vector3.up, to).normalized * 3f;
                    b.linearVelocity = Vector3.Lerp(b.linearVelocity, to * 3f + ortho, Time.deltaTime * 4f);
                }
                for (int i = 0; i < npcs.Count; i++)
                {
                    NPCBrain n = npcs[i];
                    if (!n) continue;
                    // NPCs are spaced evenly around the circle, each offset by 2π·i/count, and the
                    // circle turns at 2.5 rad/s; two NPCs sit opposite each other. The radius is
                    // 1.3, each NPC bobs up to ±0.52, and the circle is raised 0.9 above the
                    // center.
                    float ang = t * 2.5f + i * Mathf.PI * 2f / npcs.Count;
                    Vector3 want = center + new Vector3(Mathf.Cos(ang), 0.4f * Mathf.Sin(t * 3f + i), Mathf.Sin(ang)) * 1.3f + Vector3.up * 0.9f;
                    n.BeamTick(want, Time.deltaTime);
                }
                yield return null;
            }

            // NPCs are released with zero velocity, while bodies get a random velocity of up to 2
            // m/s so they scatter.
            foreach (NPCBrain n in npcs) if (n) n.EndBeam(Vector3.zero);
            foreach (Rigidbody b in bodies) if (b) b.linearVelocity = Random.insideUnitSphere * 2f;
            AudioManager.PlayLocal("gravity_end", center, 0.9f, 30f);
            Destroy(halo); Destroy(lt.gameObject);
            Destroy(gameObject);
        }
    }
}
