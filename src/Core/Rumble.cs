using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

namespace AlienGame.Core
{
    /// <summary>
    /// Gamepad rumble — small pulses so blasters and taps are *felt*, not just heard. Safe on
    /// keyboard-only machines (no pad → no-op) and honours the player's Vibration setting.
    /// </summary>
    public static class Rumble
    {
        static Coroutine running;

        public static void Pulse(float low, float high, float duration)
        {
            var pad = Gamepad.current;
            if (pad == null || GameManager.Instance == null || !GameManager.Instance.Save.settings.vibration) return;
            // A static class cannot run coroutines, so pulses run on GameManager; stopping the
            // previous one keeps its trailing zero-speed call from cutting a newer pulse short.
            if (running != null) GameManager.Instance.StopCoroutine(running);
            running = GameManager.Instance.StartCoroutine(PulseRoutine(pad, low, high, duration));
        }

        static IEnumerator PulseRoutine(Gamepad pad, float low, float high, float duration)
        {
            pad.SetMotorSpeeds(low, high);
            // Realtime wait, so the pulse still ends while timeScale is 0.
            yield return new WaitForSecondsRealtime(duration);
            pad.SetMotorSpeeds(0f, 0f);
            running = null;
        }

        public static void Stop() => Gamepad.current?.SetMotorSpeeds(0f, 0f);
    }
}
