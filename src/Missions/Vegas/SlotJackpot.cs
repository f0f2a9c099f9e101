/*
 * Waits for station.IsSolved, then turns on the siren and starts the jackpot clock t. For duration
 * seconds, coins spawn from random trays about every 0.035 s. Each coin is a Transform whose
 * velocity, lifetime, gravity, floor bounce and spin are simulated here by hand. Expired coins are
 * deactivated and queued for reuse. New cylinders are built only when that pool is empty. Once
 * duration has passed, the toppers stay lit, and the siren hides after the last coin expires.
 */
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Minigames;
using UnityEngine;

namespace AlienGame.Missions.Vegas
{
    /// <summary>
    /// Slot machine jackpot: when the machine's minigame is beaten the machine throws a mad jackpot - its
    /// siren spins, its toppers strobe, and its coin trays spew coins up and out for a few seconds.
    /// Effect is purely cosmetic (runs wherever the machine's minigame has run - every peer evaluates it).
    /// </summary>
    public class SlotJackpot : MonoBehaviour
    {
        public MinigameStation station;
        [Tooltip("Coin trays the coins shoot out of (one per machine)")]
        public Transform[] trays;
        [Tooltip("Topper glows that strobe during the jackpot")]
        public Renderer[] toppers;
        public Transform siren;
        public Material coinMaterial;
        public float duration = 14f;

        bool started;
        float t, emit;

        struct Coin { public Transform t; public Vector3 v; public float life; }
        readonly List<Coin> coins = new List<Coin>();
        readonly Queue<Transform> pool = new Queue<Transform>();

        void Update()
        {
            if (!started)
            {
                if (station && station.IsSolved)
                {
                    started = true;
                    if (siren) siren.gameObject.SetActive(true);
                }
                return;
            }
            t += Time.deltaTime;
            if (siren) siren.Rotate(0f, 400f * Time.deltaTime, 0f, Space.Self);
            // Each topper blinks at 6 Hz, lit for 60% of each cycle. Each index is offset by half
            // a cycle, so neighbours alternate. After duration they all stay on.
            if (toppers != null)
                for (int i = 0; i < toppers.Length; i++)
                    if (toppers[i]) toppers[i].enabled = t > duration || Mathf.Repeat(Time.time * 6f + i * 0.5f, 1f) < 0.6f;

            // emit from the trays for a few seconds
            if (t < duration && trays != null && trays.Length > 0)
            {
                emit -= Time.deltaTime;
                // emit carries its remainder between frames, so a long frame spawns several coins.
                // For example, a 0.1 s frame from emit = 0 gives −0.065, −0.03, then 0.005: three
                // spawns.
                while (emit <= 0f)
                {
                    emit += 0.035f;
                    Transform tr = trays[Random.Range(0, trays.Length)];
                    if (tr) Spawn(tr);
                }
                // True only on the frame where t crosses a multiple of 0.5 s, so the tick plays
                // about twice a second.
                if (Mathf.Repeat(t, 0.5f) < Time.deltaTime && trays[0])
                    AudioManager.PlayLocal("score_tick", trays[Random.Range(0, trays.Length)].position, 0.5f, 18f);
            }

            // coins fly, tumble, land and fade
            for (int i = coins.Count - 1; i >= 0; i--)
            {
                // Coin is a struct, so c is a copy, and changes are written back with coins[i] =
                // c. The loop runs backwards so RemoveAt doesn't skip an entry.
                var c = coins[i];
                c.life -= Time.deltaTime;
                c.v += Physics.gravity * Time.deltaTime;
                Vector3 p = c.t.position + c.v * Time.deltaTime;
                // On hitting the floor the coin is clamped to 0.03. It keeps 40% of its horizontal
                // speed and reverses 30% of its vertical speed, so a landing at −5 m/s bounces up
                // at 1.5 m/s.
                if (p.y < 0.03f) { p.y = 0.03f; c.v = new Vector3(c.v.x * 0.4f, -c.v.y * 0.3f, c.v.z * 0.4f); }
                c.t.position = p;
                c.t.Rotate(600f * Time.deltaTime, 0f, 0f, Space.Self);
                if (c.life <= 0f) { c.t.gameObject.SetActive(false); pool.Enqueue(c.t); coins.RemoveAt(i); }
                else coins[i] = c;
            }
            // The siren hides only after the emit window has ended and every coin has expired.
            if (t > duration && coins.Count == 0 && siren) siren.gameObject.SetActive(false);
        }

        void Spawn(Transform tray)
        {
            Transform c;
            if (pool.Count > 0) { c = pool.Dequeue(); c.gameObject.SetActive(true); }
            else
            {
                // The cap applies only when building a new coin. Reused pooled coins skip it.
                if (coins.Count > 160) return;      // cap the number of coins
                var o = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // Coins move only through Update's manual integration, so the primitive's collider
                // is removed.
                Destroy(o.GetComponent<Collider>());
                o.name = "Coin"; o.transform.localScale = new Vector3(0.07f, 0.006f, 0.07f);
                if (coinMaterial) o.GetComponent<Renderer>().sharedMaterial = coinMaterial;
                o.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                c = o.transform;
            }
            c.position = tray.position;
            c.rotation = Random.rotation;
            // Launch velocity is 1.2–2.6 m/s along the tray's forward and 1.5–3.2 m/s up, plus up
            // to 0.6 m/s of random jitter.
            Vector3 v = tray.forward * Random.Range(1.2f, 2.6f) + Vector3.up * Random.Range(1.5f, 3.2f)
                        + Random.insideUnitSphere * 0.6f;
            coins.Add(new Coin { t = c, v = v, life = Random.Range(2.5f, 4f) });
        }
    }
}
