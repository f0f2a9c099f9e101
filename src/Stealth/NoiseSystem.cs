using System;
using UnityEngine;

namespace AlienGame.Stealth
{
    /// <summary>
    /// Any noisy thing in the world "emits" a sound with a radius; listeners (NPCs) hear it and
    /// react. Small noises only matter up close; loud ones carry far.
    /// </summary>
    public static class NoiseSystem
    {
        public static event Action<NoiseEvent> OnNoise;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Clear stale subscribers from previous domain-reloads
            OnNoise = null;
        }

        public static void Emit(Vector3 position, float radius, NoiseKind kind, GameObject source = null, bool fromPlayer = false)
        {
            // Tiny noises are dropped before they are forwarded, so they cost no network message.
            if (radius <= 0.01f) return;
            // Noise is a world fact the host computes for everyone: a remote client forwards it to the host.
            if (Net.Net.IsRemoteClient)
            {
                // On a remote client OnNoise is not raised here. The listeners on the host react
                // instead.
                Net.GameActions.Noise(position, radius, kind, source, fromPlayer);
                return;
            }
            EmitLocal(position, radius, kind, source, fromPlayer);
        }

        /// <summary>Apply a noise on this peer only (the host runs this when a client reports one).</summary>
        public static void EmitLocal(Vector3 position, float radius, NoiseKind kind, GameObject source = null, bool fromPlayer = false)
        {
            // This check repeats because the host calls EmitLocal directly for noises that clients
            // report.
            if (radius <= 0.01f) return;
            OnNoise?.Invoke(new NoiseEvent
            {
                position = position,
                radius = radius,
                kind = kind,
                source = source,
                fromPlayer = fromPlayer
            });
        }
    }
}
