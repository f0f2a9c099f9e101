/*
 * Poses a snapper plant's jaws and stem each frame from its HazardZone's state. The jaw angle
 * eases toward a target: closed when the zone is On, wideOpen during Warning, and a wobble around
 * idleOpen when Off. A sound plays on the frame the state changes to On or Warning.
 */
using AlienGame.Audio;
using AlienGame.Missions.Planets;
using UnityEngine;

namespace AlienGame.Missions.Jungle
{
    /// <summary>Jungle snapper plants driven by a HazardZone: jaws SNAP SHUT while the zone is on,
    /// open wide during the warning and idly open and shut while it's off.</summary>
    public class JungleSnapper : MonoBehaviour
    {
        public HazardZone zone;
        public Transform upperJaw, lowerJaw, stem;
        public float idleOpen = 25f, wideOpen = 55f;
        private HazardZone.State last;
        private float open;

        private void Update()
        {
            if (!zone) return;
            var s = zone.Current;
            // The sine is offset by the plant's X position, so snappers at different spots sway
            // out of step. With the defaults the idle angle swings between 20 and 30 degrees.
            float target = s == HazardZone.State.On ? 0f   // chomp!
                         : s == HazardZone.State.Warning ? wideOpen
                         : idleOpen + Mathf.Sin(Time.time * 1.7f + transform.position.x) * 5f;
            // It closes ten times faster than it opens. From wideOpen 55 it shuts in about 0.09 s,
            // but reopening to 55 takes about 0.9 s.
            open = Mathf.MoveTowards(open, target, Time.deltaTime * (s == HazardZone.State.On ? 600f : 60f));
            if (upperJaw) upperJaw.localRotation = Quaternion.Euler(-open, 0, 0);
            if (lowerJaw) lowerJaw.localRotation = Quaternion.Euler(open * 0.4f, 0, 0);
            if (stem) stem.localRotation = Quaternion.Euler(Mathf.Sin(Time.time * 1.3f + transform.position.z) * 4f,
                                                            0, Mathf.Cos(Time.time * 1.1f) * 3f);
            // last starts as Off, the enum's first value, so a zone already On or Warning on the
            // first frame plays its sound then.
            if (s != last)
            {
                if (s == HazardZone.State.On) AudioManager.PlayLocal("impact_soft", transform.position + Vector3.up, 0.9f, 25f); // CHOMP!
                if (s == HazardZone.State.Warning) AudioManager.PlayLocal("dog_growl", transform.position + Vector3.up, 0.5f, 20f); // gulp-loading
            }
            last = s;
        }
    }
}
