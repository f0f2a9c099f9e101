/*
 * Runs one arena lantern's state machine. A client's interaction goes through
 * GameActions.InteractEntity to InteractServer. That method re-checks the boss and the cooldown,
 * then asks the boss to broadcast a Lit state for this lantern's index. Apply is the only method
 * that changes Current, and it sets the light pool, lamp, floor mark, flame material and sounds
 * from whatever state it is given. Update then flickers the lamp while it is enabled: a gentle
 * sway when Lit, a hard on/off stutter when Guttering.
 */
using UnityEngine;
using Unity.Netcode;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.Audio;
using AlienGame.Boss.Mower;
using AlienGame.UI;

namespace AlienGame.Missions.Dungeon.Levels
{
    // A lantern in the Admiral's arena. Players light it through the boss; a lit
    // lantern turns on its spectral light pool, lamp and floor mark. Once it goes
    // dark again it needs a moment before it can be relit.
    public class BossLantern : MonoBehaviour, IInteractable, IServerInteractable
    {
        /// <summary>
        /// Sent to the boss to identify this lantern, and added to the flicker noise input so that
        /// lanterns do not flicker in step.
        /// </summary>
        public int index;
        public PhantomAdmiralBoss boss;
        /// <summary>
        /// Seconds after a lit lantern goes Dark before it is Ready again.
        /// </summary>
        public float relight = 4f;
        public SpectralLight pool;
        public Renderer flame;
        public Light lamp;
        [Tooltip("Warm pool marking the lit area on the floor (shown while lit)")]
        public Renderer mark;

        public enum State { Dark, Lit, Guttering, Drained }
        public State Current { get; private set; }
        public bool IsLit { get { return Current == State.Lit || Current == State.Guttering; } }
        /// <summary>
        /// Drained never counts as Ready, so a drained lantern cannot be relit from here.
        /// </summary>
        public bool Ready { get { return Current == State.Dark && Time.time >= readyAt; } }
        /// <summary>
        /// Starts at zero, so a fresh lantern is Ready at once.
        /// </summary>
        float readyAt;
        float baseIntensity;
        Material litMat, darkMat, gutterMat;

        void Awake()
        {
            // The authored intensity is captured before anything touches the lamp, because Update
            // scales from it every frame.
            if (lamp) baseIntensity = lamp.intensity;
            litMat = Core.MaterialLibrary.Toon(new Color(1, 0.85f, 0.45f), 0f, new Color(2.6f, 2f, 0.9f));
            gutterMat = Core.MaterialLibrary.Toon(new Color(0.5f, 0.9f, 1f), 0f, new Color(0.8f, 1.8f, 2.4f));
            darkMat = Core.MaterialLibrary.Toon(new Color(0.18f, 0.2f, 0.22f), 0f, new Color(0.05f, 0.08f, 0.08f));
            Apply(State.Dark);
        }

        public string GetPrompt(PlayerInteractor who)
        {
            if (!boss || !boss.Active || boss.Dead) return null;
            if (Current == State.Drained) return "The Admiral drained this lantern";
            if (IsLit) return null;
            return Ready ? "Light the lantern" : "The wick is still smoking...";
        }
        public bool CanInteract(PlayerInteractor who) { return boss && boss.Active && !boss.Dead && Ready; }

        public void Interact(PlayerInteractor who) { GameActions.InteractEntity(this); }

        public void InteractServer(ulong byClient)
        {
            // The client-side CanInteract result may be stale by the time the request arrives, so
            // the same conditions are checked again here.
            if (!boss || !boss.Active || boss.Dead || !Ready) return;
            boss.SendLantern(index, State.Lit);
        }

        public void Apply(State s)
        {
            // This must run before Current is overwritten, since IsLit still reads the old state.
            // Example: with relight 4, going dark at 10s makes it Ready at 14s. Drained to Dark
            // sets no cooldown.
            if (s == State.Dark && IsLit) readyAt = Time.time + relight;
            Current = s;
            if (pool) pool.on = IsLit;
            if (flame) flame.sharedMaterial = (s == State.Lit) ? litMat : (s == State.Guttering ? gutterMat : darkMat);
            if (lamp) lamp.enabled = IsLit;
            if (mark) mark.enabled = IsLit;
            if (s == State.Lit) AudioManager.PlayLocal("power_on", transform.position + Vector3.up * 2f, 0.6f, 35f);
            if (s == State.Dark || s == State.Drained) MowerAttacks.Puff(transform.position + Vector3.up * 2.6f, 0.5f, new Color(0.6f, 1f, 0.9f), 0.8f);
        }

        void Update()
        {
            if (!lamp || !lamp.enabled) return;
            // Guttering samples noise five times faster than Lit (20 against 4 per second).
            float f = Time.time * (Current == State.Guttering ? 20f : 4f) + index;
            // Example: Lit with noise 0.5 gives Lerp(0.85, 1.1, 0.5) = 0.975 of base. Guttering
            // gives full brightness above noise 0.45 and 0.1 below it.
            float k = Current == State.Guttering ? (Mathf.PerlinNoise(f, 0.3f) > 0.45f ? 1f : 0.1f) : Mathf.Lerp(0.85f, 1.1f, Mathf.PerlinNoise(f, 0.3f));
            lamp.intensity = baseIntensity * k;
        }
    }
}
