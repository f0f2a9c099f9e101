using AlienGame.Weapons;

namespace AlienGame.Tutorial
{
    /// <summary>
    /// A tutorial target the player shoots. Every hit that lands (Earthling Pistol, or a stun ray
    /// tap) fires <see cref="Hit"/>; it never breaks.
    /// </summary>
    public class TutorialShootTarget : UnityEngine.MonoBehaviour, IDamageable
    {
        /// <summary>Fires once per hit.</summary>
        public static event System.Action<TutorialShootTarget> Hit;

        // Optional glowing bits that flash on a hit.
        public UnityEngine.Renderer bullseye;

        public int Hits { get; private set; }
        float flash;
        UnityEngine.MaterialPropertyBlock mpb;

        public int DamageId => -7002;
        public bool CanTakeDamage => true;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Reset at startup so play -> stop -> play doesn't keep a stale listener attached.
            Hit = null;
        }

        public void TakeDamage(float amount)
        {
            Hits++;
            flash = 1f;
            AlienGame.Audio.AudioManager.PlayUI("score_tick", 0.7f);
            Hit?.Invoke(this);
        }

        void Update()
        {
            TutorialThrowTarget.Flash(bullseye, ref flash, ref mpb);
        }
    }
}
