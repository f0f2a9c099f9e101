/*
 * Throws a piece of junk at the local player and simulates it frame by frame. Spawn builds a
 * random shoe, tomato or soda can from primitives at the thrower, plays a throw sound and hands
 * the object to Fly, which runs on one shared coroutine host. Fly moves the object along a gravity
 * arc, first checking whether it has reached the player's chest and then raycasting ahead for
 * geometry. A player hit goes to Bonk for shove, camera kick, rumble and a toast, and a tomato
 * also splats. The object is destroyed on impact or after three seconds.
 */
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Player;
using AlienGame.UI;
using UnityEngine;

namespace AlienGame.AI
{
    /// <summary>
    /// NPC throws things at you while you're being a jerk: shoe, soda can, or a
    /// tomato (splat effect). Purely local vfx + a small bonk/shove + toast — flying
    /// junk isn't networked.
    /// </summary>
    public static class ThrownJunk
    {
        /// <summary>
        /// A static class cannot start coroutines, so this hidden MonoBehaviour hosts every flight.
        /// </summary>
        static Runner runner;
        /// <summary>
        /// Created on first use; Unity's null check on the field means a destroyed runner is
        /// rebuilt on the next access.
        /// </summary>
        static Runner R => runner ? runner : (runner = new GameObject("ThrownJunk").AddComponent<Runner>());

        public static void Spawn(Vector3 from, Vector3 target)
        {
            // The integer Range excludes its upper bound, so kind is 0 (shoe), 1 (tomato) or 2
            // (soda can).
            int kind = Random.Range(0, 3);
            var go = new GameObject(kind == 0 ? "Shoe" : kind == 1 ? "Tomato" : "SodaCan");
            if (kind == 0)           // shoe: sole + toe box
            {
                var sole = MaterialLibrary.Prim(PrimitiveType.Capsule, "Sole", go.transform, Vector3.zero, new Vector3(0.12f, 0.16f, 0.12f), new Color(0.35f, 0.22f, 0.12f), false);
                sole.transform.localRotation = Quaternion.Euler(90, 0, 0);
                MaterialLibrary.Prim(PrimitiveType.Sphere, "Toe", go.transform, new Vector3(0, 0.04f, 0.08f), new Vector3(0.12f, 0.1f, 0.12f), new Color(0.35f, 0.22f, 0.12f), false);
            }
            else if (kind == 1)      // tomato
                MaterialLibrary.Prim(PrimitiveType.Sphere, "Tomato", go.transform, Vector3.zero, Vector3.one * 0.13f, new Color(0.9f, 0.15f, 0.1f), false);
            else                     // soda can
                MaterialLibrary.Prim(PrimitiveType.Cylinder, "Can", go.transform, Vector3.zero, new Vector3(0.07f, 0.06f, 0.07f), new Color(0.2f, 0.45f, 0.95f), false);

            go.transform.position = from;
            AudioManager.PlayLocal("throw", from, 0.6f, 25f);
            // The flight runs on the shared runner, not on the junk object, and the junk is only
            // destroyed when Fly ends.
            R.StartCoroutine(Fly(go.transform, from, target, kind));
        }

        static System.Collections.IEnumerator Fly(Transform t, Vector3 from, Vector3 target, int kind)
        {
            // Aim is jittered by up to 0.6 on each horizontal axis so throws don't all land on the
            // same spot.
            target += new Vector3(Random.Range(-0.6f, 0.6f), 0, Random.Range(-0.6f, 0.6f));
            // Flight time grows with distance at 11 units per second, clamped to 0.45–1.4 s: 5.5 m
            // gives 0.5 s, 2 m is raised to 0.45 s and 22 m is capped at 1.4 s.
            float time = Mathf.Clamp(Vector3.Distance(from, target) / 11f, 0.45f, 1.4f);
            var g = Physics.gravity;
            // Solves target = from + v·t + ½·g·t² for the launch velocity, so a short clamped time
            // gives a flatter, faster throw.
            var v = (target - from - 0.5f * g * time * time) / time;
            var spin = Random.insideUnitSphere * 720f;
            float life = 0;
            // Stops if the object has been destroyed elsewhere or after three seconds of flight,
            // so a miss into empty space still cleans up.
            while (t && life < 3f)
            {
                float dt = Time.deltaTime; life += dt;
                v += g * dt;
                var step = v * dt;
                // whack the player if close
                var pc = PlayerController.Instance;
                // The player test comes before the ground raycast, so a throw passing near the
                // chest counts as a hit even just above the floor.
                if (pc && (t.position - (pc.transform.position + Vector3.up * 0.9f)).magnitude < 0.6f)
                { Bonk(pc, v, kind, t.position); break; }
                // The ray covers this frame's step plus 0.05 so surfaces are found before the
                // object moves through them; trigger colliders are skipped.
                if (Physics.Raycast(t.position, step.normalized, out var rh, step.magnitude + 0.05f,
                        -18177, QueryTriggerInteraction.Ignore))
                {
                    AudioManager.PlayLocal(kind == 1 ? "land" : "impact_metal", rh.point, 0.5f, 20f);
                    if (kind == 1) Splat(rh.point);
                    break;
                }
                t.position += step;
                t.Rotate(spin * dt, Space.Self);
                yield return null;
            }
            // Runs after a hit, a timeout or a break, removing the thrown object unless it is
            // already gone.
            if (t) Object.Destroy(t.gameObject);
        }

        static void Bonk(PlayerController pc, Vector3 v, int kind, Vector3 at)
        {
            var dir = v; dir.y = 0;
            // Pushes along the junk's horizontal travel, 3.5 sideways plus 1.5 up; if it was
            // falling straight down, the normalized direction is zero and only the lift applies.
            pc.Shove(dir.normalized * 3.5f + Vector3.up * 1.5f);
            pc.AddLookKick(-4f, Random.Range(-3f, 3f));
            Core.Rumble.Pulse(0.4f, 0.6f, 0.15f);
            AudioManager.Play2D(kind == 1 ? "land" : "impact_metal", 0.7f, 0.1f);
            if (kind == 1) Splat(at);
            var hud = PlayerHUD.Instance;
            if (hud != null)
                hud.ShowToast(kind == 1 ? "SPLAT! A tomato?! How rude." : kind == 0 ? "BONK! Somebody threw a shoe at you!" : "CLONK! A soda can!");
        }

        static void Splat(Vector3 at)
        {
            // Six small red blobs scattered within 0.15 of the impact, each 0.04–0.08 in size and
            // destroyed after 1.2 s; a null parent leaves them at the scene root.
            for (int i = 0; i < 6; i++)
                Object.Destroy(MaterialLibrary.Prim(PrimitiveType.Sphere, "Splat", null,
                    at + Random.insideUnitSphere * 0.15f, Vector3.one * Random.Range(0.04f, 0.08f),
                    new Color(0.85f, 0.1f, 0.08f), false), 1.2f);
        }

        /// <summary>
        /// Empty on purpose: it only provides StartCoroutine.
        /// </summary>
        class Runner : MonoBehaviour { }
    }
}
