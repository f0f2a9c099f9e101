using UnityEngine;
using AlienGame.Audio;
using AlienGame.Boss;
using AlienGame.Boss.Mower;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;

namespace AlienGame.Missions.Dungeon.Levels
{
    /// <summary>Shared cyclic timeline every forge attack uses: 'Idle' resting → 'Warn' gives a visual
    /// or sound before anything hits → 'On' the hazard is live. Host and every client compute it from the
    /// same clock, so nothing needs syncing and joiners see the same rhythm.</summary>
    public static class ForgeClock
    {
        public enum Step { Idle, Warn, On }

        /// <summary>Where the current moment sits in the loop; also gives a 0..1 progress inside the
        /// phase. A custom time can be passed in place of the level clock.</summary>
        public static Step At(float period, float warn, float on, float phase, out float k, float? now = null)
        {
            // Wraps time into [0, period); phase shifts this hazard against others that share the
            // clock.
            float t = Mathf.Repeat((now ?? Time.timeSinceLevelLoad) + phase, period);
            float onStart = period - on;
            // Idle, Warn and On fill the loop in that order, with On last. E.g. period 11, warn
            // 2.2, on 3.4 gives Idle 0–5.4, Warn 5.4–7.6 and On 7.6–11.
            float warnStart = onStart - warn;
            if (t >= onStart)
            {
                // The 0.01 floor avoids dividing by zero when a phase has zero length.
                k = (t - onStart) / Mathf.Max(0.01f, on);
                return Step.On;
            }
            if (t >= warnStart)
            {
                k = (t - warnStart) / Mathf.Max(0.01f, warn);
                return Step.Warn;
            }
            k = t / Mathf.Max(0.01f, warnStart);
            return Step.Idle;
        }

        /// <summary>True while the local player can actually be hurt (mission running, they're alive, and
        /// have focus) so attacks stop punishing the dead and the finished.</summary>
        public static bool LocalPlayerAlive(out PlayerController pc)
        {
            pc = PlayerController.Instance;
            var ph = PlayerHealth.Local;
            var ctl = MissionController.Instance;
            // A missing MissionController counts as not ended.
            return pc && ph && !ph.Dead && InputFocus.PlayerHasFocus && (!ctl || !ctl.Ended);
        }
    }
}
