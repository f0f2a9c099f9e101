using UnityEngine;

namespace AlienGame.Stealth
{
    public enum NoiseKind { Footstep, Crouch, Sprint, Scrape, Vault, Object, Digest, Alarm }

    public struct NoiseEvent
    {
        public Vector3 position;
        public float radius;
        public NoiseKind kind;
        public GameObject source;
        public bool fromPlayer;
    }

    /// <summary>Simple loudness model: every noisy thing broadcasts events; guards
    /// and hairballs listen. Keeps stealth decoupled from gameplay code.</summary>
    public static class NoiseSystem
    {
        public static event System.Action<NoiseEvent> OnNoise;

        /// <summary>Broadcast a noise event. Remote clients are relayed to the
        /// host (single authority); the host and solo play deliver locally.</summary>
        public static void Emit(Vector3 position, float radius, NoiseKind kind,
            GameObject source, bool fromPlayer)
        {
            // Near-silent noise is dropped before the relay, so it costs no network message.
            if (radius <= 0.01f) return;
            // A remote client does not deliver the noise locally. Its listeners hear it only if
            // the host delivers it.
            if (Net.Net.IsRemoteClient) { Net.GameActions.Noise(position, radius, kind, source, fromPlayer); return; }
            EmitLocal(position, radius, kind, source, fromPlayer);
        }

        public static void EmitLocal(Vector3 position, float radius, NoiseKind kind,
            GameObject source, bool fromPlayer)
        {
            // This check is repeated because EmitLocal is public and can be called directly.
            if (radius <= 0.01f) return;
            OnNoise?.Invoke(new NoiseEvent
            {
                position = position, radius = radius, kind = kind,
                source = source, fromPlayer = fromPlayer
            });
        }

        /// <summary>
        /// Clears stale subscribers before a scene loads, which matters when play mode starts
        /// without a domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => OnNoise = null;
    }
}
