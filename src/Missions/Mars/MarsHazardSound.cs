/*
 * Polls the zone every frame and plays one hiss per change into On, keeping the previous state in
 * last; nothing plays while the zone stays on or when no zone is set.
 */
using UnityEngine;
using AlienGame.Missions.Planets;

namespace AlienGame.Missions.Mars
{
    /// <summary>
    /// Plays the Mars hiss whenever a HazardZone switches on.
    /// </summary>
    public class MarsHazardSound : MonoBehaviour
    {
        public HazardZone zone;
        public float volume = 0.8f, maxDist = 30f;
        HazardZone.State last;

        void Update()
        {
            if (!zone) return;
            var s = zone.Current;
            if (s == HazardZone.State.On && last != HazardZone.State.On)
                MarsAudio.PlayAt(MarsAudio.Hiss(), transform.position + Vector3.up, volume, maxDist);
            last = s;
        }
    }
}
