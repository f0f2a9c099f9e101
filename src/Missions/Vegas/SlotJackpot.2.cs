/*
 * Waits for the linked minigame station to report solved, then starts a one-off jackpot show timed
 * by t. For duration seconds it strobes the topper renderers, sprays coins from random trays and
 * ticks a sound twice a second. The coins are moved by hand with gravity and a floor bounce, then
 * parked in a pool for reuse. The siren spins from the start and is hidden once the duration has
 * passed and every coin has expired.
 */
using System.Collections.Generic;
using UnityEngine;
using AlienGame.Audio;
using AlienGame.Minigames;

namespace AlienGame.Missions.Vegas
{
    /// <summary>
    /// The slot-machine hack's payoff: when the hack is solved, every machine strobes its topper
    /// lamps, prize coins shoot out of the trays for ~14 seconds (with the jackpot clatter), and
    /// a siren spins up. Pooled so a pile of jackpot coins stays cheap.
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

        /// <summary>
        /// Coin is a struct, so each update copies it out, changes it and writes it back.
        /// </summary>
        struct Coin { public Transform t; public Vector3 v; public float life; }
        readonly List<Coin> coins = new List<Coin>();
        /// <summary>
        /// Holds inactive coins only; Spawn takes from it before creating new ones.
        /// </summary>
        readonly Queue<Transform> pool = new Queue<Transform>();
        bool started;
        /// <summary>
        /// t is seconds since the jackpot started, and emit is the countdown to the next coin.
        /// </summary>
        float t, emit;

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
            if (siren) siren.Rotate(0f, 400f * Time.deltaTime, 0f, Space.World);   // world Y

            // toppers strobe (stop when the jackpot ends)
            if (toppers != null)
                for (int i = 0; i < toppers.Length; i++)
                    if (toppers[i])
                        toppers[i].enabled = t > duration || Mathf.Repeat(Time.time * 6f + i * 0.5f, 1f) < 0.6f;

            // emit prize coins
            if (t < duration && trays != null && trays.Length > 0)
            {
                // Emits a coin every 0.035 s, about 28 per second, catching up on long frames. A
                // 0.1 s frame starting from 0 goes -0.1, -0.065, -0.03, 0.005, spawning three.
                emit -= Time.deltaTime;
                while (emit <= 0f)
                {
                    emit += 0.035f;
                    Transform tray = trays[Random.Range(0, trays.Length)];
                    if (tray) Spawn(tray);
                }
                // True on roughly one frame per half second, when t crosses a 0.5 boundary.
                if (Mathf.Repeat(t, 0.5f) < Time.deltaTime && trays[0])
                    AudioManager.PlayLocal("score_tick", trays[Random.Range(0, trays.Length)].position, 0.5f, 18f);
            }

            // physics step (gravity + a little floor-bounce)
            for (int i = coins.Count - 1; i >= 0; i--)
            {
                // Iterating backward keeps RemoveAt from skipping the next coin.
                Coin c = coins[i];
                c.life -= Time.deltaTime;
                c.v += Physics.gravity * Time.deltaTime;
                Vector3 p = c.t.position + c.v * Time.deltaTime;
                // The floor is world y 0.03; a bounce reverses the vertical speed at 30% and keeps
                // 40% of the horizontal.
                if (p.y < 0.03f) { p.y = 0.03f; c.v = new Vector3(c.v.x * 0.4f, -c.v.y * 0.3f, c.v.z * 0.4f); }
                c.t.position = p;
                c.t.Rotate(600f * Time.deltaTime, 0f, 0f, Space.World);      // world X
                // Expired coins are hidden and queued instead of destroyed.
                if (c.life <= 0f)
                {
                    c.t.gameObject.SetActive(false);
                    pool.Enqueue(c.t);
                    coins.RemoveAt(i);
                }
                else coins[i] = c;
            }
            // The siren stays on until the last airborne coin has expired after the duration ends.
            if (t > duration && coins.Count == 0 && siren) siren.gameObject.SetActive(false);
        }

        void Spawn(Transform tray)
        {
            Transform c;
            if (pool.Count > 0) { c = pool.Dequeue(); c.gameObject.SetActive(true); }
            else
            {
                // Creation stops once more than 160 coins are live, so at most 161 coin objects
                // ever exist.
                if (coins.Count > 160) return;
                GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                // Without a collider the coins ignore physics, and their movement comes only from
                // the update loop.
                Destroy(g.GetComponent<Collider>());
                g.name = "Coin";
                g.transform.localScale = new Vector3(0.07f, 0.006f, 0.07f);
                if (coinMaterial) g.GetComponent<Renderer>().sharedMaterial = coinMaterial;
                g.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                c = g.transform;
            }
            c.position = tray.position;
            c.rotation = Random.rotation;
            // The launch combines 1.2 to 2.6 out of the tray front, 1.5 to 3.2 upward, and up to
            // 0.6 of random jitter.
            Vector3 v = tray.forward * Random.Range(1.2f, 2.6f) + Vector3.up * Random.Range(1.5f, 3.2f) + Random.insideUnitSphere * 0.6f;
            coins.Add(new Coin { t = c, v = v, life = Random.Range(2.5f, 4f) });
        }
    }
}
