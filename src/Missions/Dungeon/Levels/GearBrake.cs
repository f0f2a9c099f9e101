/*
 * Drives one gear brake for the automaton boss fight, tied to a clock hour. A brake can be jammed
 * only while the boss is live and not stalled, its hand is near this brake's hour, and the brake
 * is not already jammed. The server passes the attempt to boss.TryJamServer, while SetJammed runs
 * a timer against Time.time on the local machine. Update turns the wall gear, shows the jam visual
 * and sets the lamp to jammed, in-window or idle.
 */
using AlienGame.Net;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    // Grand Automaton - a gear brake by a great wheel on the wall, one per clock
    // numeral. Jam it while the boss's hand is near its numeral.
    public class GearBrake : MonoBehaviour, IInteractable, IServerInteractable
    {
        public int index;
        [Tooltip("0..11 (0 = XII)")] public int hour;
        public GrandAutomatonBoss boss;
        [Tooltip("The great gear in the wall behind it (turns; stops when jammed)")]
        public Transform wallGear;
        public Transform wheel;
        public Renderer lamp;
        [Tooltip("Shown while jammed (wedge, sparks)")]
        public GameObject jamVisual;

        float jammedUntil;
        float wheelSpin;
        int lampState = -1;

        /// <summary>
        /// A jammedUntil of 0 is always in the past, so it means not jammed.
        /// </summary>
        public bool Jammed => Time.time < jammedUntil;
        /// <summary>
        /// An hour of 12 wraps to index 0 and shows "XII".
        /// </summary>
        public string Numeral => ClockTowerTask.Roman[hour % 12];

        bool Live => boss && boss.Active && !boss.Dead;

        public bool InWindow => Live && !boss.Stalled && boss.HandNear(hour, -1f);

        public string GetPrompt(PlayerInteractor who)
        {
            if (!Live) return null;
            // The stalled message takes precedence over the jam and window prompts.
            if (boss.Stalled) return "The citadel is stalled - BURN THE MAINSPRING!";
            if (Jammed) return "Gear " + Numeral + " jammed! Jam another one!";
            return InWindow ? "JAM great gear " + Numeral + "!" : "Gear brake " + Numeral + " - wait for the clock hand";
        }
        public bool CanInteract(PlayerInteractor who) => InWindow && !Jammed;
        public void Interact(PlayerInteractor who) => Net.GameActions.InteractEntity(this);

        public void InteractServer(ulong byClient)
        {
            // The server leaves the decision on whether the jam counts to the boss.
            if (boss) boss.TryJamServer(this);
        }

        public void SetJammed(float seconds)
        {
            // A value of zero or less clears the jam at once, while 5 sets the deadline to the
            // current Time.time plus 5.
            jammedUntil = seconds > 0f ? Time.time + seconds : 0f;
            if (seconds > 0f)
            {
                wheelSpin = 1f;
                Audio.AudioManager.PlayLocal("impact_metal", transform.position + Vector3.up, 1f, 50f);
                Boss.Mower.MowerAttacks.Puff(transform.position + Vector3.up * 2f, 1.2f, new Color(1f, 0.85f, 0.5f), 0.7f);
            }
        }

        void Update()
        {
            bool jam = Jammed;
            bool win = InWindow;
            // The wall gear turns at 60 degrees per second inside the window and 15 outside it,
            // and stops while jammed or while the boss is stalled.
            if (wallGear && !jam && !(boss && boss.Stalled))
                wallGear.Rotate(0f, (win ? 60f : 15f) * Time.deltaTime, 0f);
            if (wheel && wheelSpin > 0f)
            {
                // The crank spins for about one second after a jam.
                wheelSpin -= Time.deltaTime;
                wheel.Rotate(0f, 0f, 500f * Time.deltaTime, Space.Self);
            }
            if (jamVisual && jamVisual.activeSelf != jam) jamVisual.SetActive(jam);
            int state = jam ? 2 : (win ? 1 : 0);
            if (lamp && state != lampState)
            {
                lampState = state;
                var c = state == 2 ? new Color(0.3f, 1f, 0.45f) : state == 1 ? new Color(1f, 0.78f, 0.2f) : new Color(0.4f, 0.3f, 0.25f);
                lamp.sharedMaterial = Core.MaterialLibrary.Toon(c, 0f, c * (state > 0 ? 2.6f : 0.25f));
                // The tick plays only on entering the window, because the lamp block runs just
                // when the state changes.
                if (state == 1)
                    Audio.AudioManager.PlayLocal("ui_tick", transform.position + Vector3.up, 0.8f, 40f);
            }
        }
    }
}
