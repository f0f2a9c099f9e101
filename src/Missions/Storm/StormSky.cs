/*
 * Fires a sky flash at random gaps, plays a thunder roll near the camera 0.6–2.2 s later, and
 * spins the cloud layers. next holds the time of the next flash; flashT and thunderAt sit at -1
 * while idle.
 */
using UnityEngine;

namespace AlienGame.Missions.Storm
{
    /// <summary>
    /// s15b ambience: random sky flashes on a light with a distant thunder roll a moment later,
    /// and slow cloud layers turning in alternating directions. Client-only garnish; nothing here
    /// is mission state.
    /// </summary>
    public class StormSky : MonoBehaviour
    {
        public Light flashLight;
        public Transform[] cloudLayers;
        public float minGap = 4f, maxGap = 11f;
        public float cloudSpin = 0.6f;

        private float next, flashT = -1f, thunderAt = -1f;
        private float baseIntensity;

        private void Start()
        {
            if (flashLight) { baseIntensity = flashLight.intensity; flashLight.intensity = 0f; flashLight.enabled = true; }
            // The first flash comes 2–5 s after start; later gaps use minGap to maxGap.
            next = Time.time + Random.Range(2f, 5f);
        }

        private void Update()
        {
            if (Time.time >= next)
            {
                next = Time.time + Random.Range(minGap, maxGap);
                flashT = 0f;
                thunderAt = Time.time + Random.Range(0.6f, 2.2f);
            }
            if (flashLight && flashT >= 0f)
            {
                flashT += Time.deltaTime;
                // The flash is full until 0.08 s, 0.2 until 0.16 s and 0.8 until 0.3 s, then
                // starts at half and fades at 4 per second; flashT 0.35 gives (1 - 0.2) * 0.5 =
                // 0.4, and it reaches 0 at 0.425 s.
                float k = flashT < 0.08f ? 1f : flashT < 0.16f ? 0.2f : flashT < 0.3f ? 0.8f
                    : Mathf.Max(0f, 1f - (flashT - 0.3f) * 4f) * 0.5f;
                flashLight.intensity = baseIntensity * k;
                if (flashT > 0.6f) { flashT = -1f; flashLight.intensity = 0f; }
            }
            if (thunderAt > 0f && Time.time >= thunderAt)
            {
                thunderAt = -1f;
                var cam = Camera.main;
                if (cam)
                {
                    // The thunder sounds 25 m from the camera on a random bearing, 10 m up.
                    var dir = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
                    StormSynth.PlayAt(StormSynth.Roll(), cam.transform.position + dir * 25f + Vector3.up * 10f, 0.55f, 70f);
                }
            }
            // Even layers turn at cloudSpin degrees per second; odd layers turn the other way at
            // 70% of that speed.
            if (cloudLayers != null)
                for (int i = 0; i < cloudLayers.Length; i++)
                    if (cloudLayers[i]) cloudLayers[i].Rotate(0f, cloudSpin * (i % 2 == 0 ? 1f : -0.7f) * Time.deltaTime, 0f);
        }
    }
}
