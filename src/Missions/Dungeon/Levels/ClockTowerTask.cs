/*
 * Runs the tower-clock puzzle, in which each wind moves the hour forward by one until it matches
 * the target and the clock solves itself. Bits 4-7 of the NetEntity flags hold the hour and bit
 * value 2 marks it solved, so clients read both through Hour and Done. A client's Interact is
 * forwarded, and on the server InteractServer advances the hour and calls Solve on a match. Update
 * on every client glides the hands, spins the crank and recolours the lamp from that shared state.
 */
using AlienGame.Net;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Dungeon.Levels
{
    // The tower clock: wind it (interact = +1 hour, wrapping past XII) until it
    // reads the target hour, then it solves itself. State lives on the NetEntity
    // flags (bits 4-7 = hour, value 2 = solved) so every client sees it; rules
    // run server-side.
    public class ClockTowerTask : MonoBehaviour, IInteractable, IServerInteractable, IRoomTask
    {
        /// <summary>
        /// Index 0 is "XII", so hours 0 to 11 map straight onto the clock face.
        /// </summary>
        public static readonly string[] Roman = { "XII", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X", "XI" };

        [Tooltip("The hour hand on the clock face (turns about its local Z; 0 = pointing up)")]
        public Transform hourHand;
        public Transform minuteHand;
        [Tooltip("The crank wheel that spins as you wind")]
        public Transform wheel;
        public Renderer lamp;
        public int startHour = 9;
        public int targetHour = 12;

        NetEntity entity;
        int hourLocal;
        bool doneLocal;
        float shown;
        float wheelSpin;
        int lastHour = -1;
        bool lastDone;

        /// <summary>
        /// The mask keeps the top four bits, and % 12 keeps the result within 0 to 11.
        /// </summary>
        public int Hour => entity ? ((entity.flags >> 4) & 0xF) % 12 : hourLocal;
        public bool Done => doneLocal || (entity && (entity.flags & 2) != 0);
        public Vector3 Position => transform.position;

        void Awake()
        {
            entity = GetComponent<NetEntity>();
            // A target of 12 becomes 0, matching Hour, which never reads 12.
            targetHour %= 12;
            SetHourServer(startHour % 12);
            shown = Hour;
        }

        void SetHourServer(int h)
        {
            hourLocal = h % 12;
            // Keeps the low four bits, including the solved bit, and replaces the high four with
            // the hour, so hour 9 puts 0x90 into the byte.
            if (entity) entity.flags = (byte)((entity.flags & 0xF) | (hourLocal << 4));
        }

        public string GetPrompt(PlayerInteractor who)
        {
            return Done ? null : "Wind the tower clock (" + Roman[Hour] + " -> " + Roman[targetHour] + ")";
        }
        public bool CanInteract(PlayerInteractor who) => !Done;
        public void Interact(PlayerInteractor who) => Net.GameActions.InteractEntity(this);

        public void InteractServer(ulong byClient)
        {
            if (Done) return;
            // Hour 11 plus one gives 12, which SetHourServer wraps to 0; from 9 toward a target of
            // 12, three winds pass 10 and 11 and solve on 0.
            SetHourServer(Hour + 1);
            if (Hour == targetHour) Solve();
        }

        /// <summary>
        /// Jumps straight to the target hour and solves, returning early if already done so the
        /// toast does not repeat.
        /// </summary>
        public void CompleteServer()
        {
            if (Done) return;
            SetHourServer(targetHour);
            Solve();
        }

        void Solve()
        {
            doneLocal = true;
            if (entity) entity.flags |= 2;
            Net.Toasts.All("BONG! The tower clock strikes " + Roman[targetHour] + ". Something in the citadel unlocks...");
        }

        void Update()
        {
            int h = Hour;
            // lastHour starts at -1, so the first frame records the hour without spinning the
            // crank or playing a sound.
            if (lastHour >= 0 && h != lastHour)
            {
                wheelSpin = 1f;
                Audio.AudioManager.PlayLocal("ui_rotate", transform.position + Vector3.up, 0.9f, 25f);
            }
            lastHour = h;

            // Hands glide forward to their hour, wrapping past XII.
            float target = h;
            while (target < shown - 0.01f) target += 12f;
            // Unwrapping the target keeps the motion forward, so with shown at 11 and h at 0 the
            // target becomes 12 and the hands turn past XII instead of back.
            shown = Mathf.MoveTowards(shown, target, Time.deltaTime * 2.5f);
            // Once the hand reaches 12 it is folded back to 0, keeping shown within 0 to 12.
            if (shown >= 12f && target >= 12f) shown -= 12f;
            // Each hour is 30 degrees, the negative Z angle turns the hand clockwise, and the
            // minute hand makes one full turn per hour of shown.
            if (hourHand) hourHand.localRotation = Quaternion.Euler(0f, 0f, -shown * 30f);
            if (minuteHand) minuteHand.localRotation = Quaternion.Euler(0f, 0f, -((shown * 360f) % 360f));
            if (wheel && wheelSpin > 0f)
            {
                // A spin of 1 runs out after about 0.67 s.
                wheelSpin -= Time.deltaTime * 1.5f;
                wheel.Rotate(0f, 0f, 400f * Time.deltaTime, Space.Self);
            }

            bool d = Done;
            // lastDone starts false, so the lamp material is set only once Done first becomes
            // true.
            if (lamp && d != lastDone)
            {
                lastDone = d;
                var c = d ? new Color(0.3f, 1f, 0.45f) : new Color(1f, 0.6f, 0.15f);
                lamp.sharedMaterial = Core.MaterialLibrary.Toon(c, 0f, c * 2f);
            }
        }
    }
}
