/*
 * Shows tutorial hints, one at a time, in a bottom-centre box. Begin builds the UI and registers
 * each hint with a keyboard text, a gamepad text and a trigger predicate. Update polls the
 * triggers of unshown hints and queues each one once, the first time its trigger is true. It then
 * shows queued hints one by one for 7 seconds each, fading in and out, and waits while the gadget
 * wheel is open or the player lacks input focus.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using AlienGame.Audio;
using AlienGame.Player;
using AlienGame.Weapons;
using AlienGame.AI;
using AlienGame.UI;
using AlienGame.Core;

namespace AlienGame.Missions
{
    // Tutorial gets its OWN teaching list, shown one hint at a time as each situation comes up.
    public class TutorialHints : MonoBehaviour
    {
        /// <summary>
        /// shown marks a hint that has already been queued, so it is never queued twice.
        /// </summary>
        class Hint { public string kb, pad; public System.Func<bool> when; public bool shown; }
        readonly List<Hint> hints = new List<Hint>();

        Canvas canvas; CanvasGroup group; Text text;
        float showTimer;
        bool active;
        float startTime;

        /// <summary>
        /// Read each time a hint is dequeued, so the text matches the current device at that
        /// moment.
        /// </summary>
        bool UsingPad => InputHints.UsingGamepad;

        /// <summary>
        /// Update does nothing until this runs, because active gates it and the UI fields are
        /// created here.
        /// </summary>
        public void Begin()
        {
            active = true;
            startTime = Time.time;
            canvas = UIFactory.CreateCanvas("TutorialCanvas", 20, transform);
            var box = UIFactory.Panel("HintBg", canvas.transform, new Color(0.03f, 0.08f, 0.06f, 0.88f));
            UIFactory.Place(box.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 170), new Vector2(980, 110), new Vector2(0.5f, 0f));
            // The box starts invisible; Update drives its alpha.
            group = box.gameObject.AddComponent<CanvasGroup>(); group.alpha = 0f;
            text = UIFactory.Text("HintText", box.transform, "", 28, TextAnchor.MiddleCenter);
            UIFactory.Stretch(text.rectTransform, 16);
            var pc = PlayerController.Instance;
            // The weapon system is captured once here; if it is missing now, the tractor-beam
            // hint's trigger stays false.
            var ws = pc ? pc.GetComponent<WeaponSystem>() : null;

            // The lesson list, in the order a new player needs it.
            Add("Move with <b>[W A S D]</b>. Hold <b>[CTRL]</b> to sneak quietly. Sprinting is LOUD.",
                "Move with <b>(Left Stick)</b>. Press <b>(B)</b> to sneak quietly. Sprinting is LOUD.",
                () => Time.time - startTime > 0.5f);
            // The time-based hints fire at fixed delays after Begin (0.5, 9, 18 and 40 s),
            // whatever else has happened.
            Add("The <b>eye</b> next to your energy shows how visible you are. Stick to the shadows!",
                "The <b>eye</b> next to your energy shows how visible you are. Stick to the shadows!",
                () => Time.time - startTime > 9f);
            Add("Hold <b>[TAB]</b> to open the gadget wheel. Time slows while it's open.",
                "Hold <b>(RB)</b> and use the right stick to open the gadget wheel.",
                () => Time.time - startTime > 18f);
            Add("A <color=#FFD866>?</color> means a human is getting suspicious. At <color=#FF6666>!</color> they run for the phone - stun them first!",
                "A <color=#FFD866>?</color> means a human is getting suspicious. At <color=#FF6666>!</color> they run for the phone - stun them first!",
                () => NPCPerception.All.Exists(p => p && p.Suspicion > 0.15f));
            Add("Tractor Beam: hold <b>[LEFT CLICK]</b> to lift. <b>[RIGHT CLICK]</b> beams a specimen up to the mothership!",
                "Tractor Beam: hold <b>(RT)</b> to lift. <b>(LT)</b> beams a specimen up to the mothership!",
                () => ws && ws.Current is TractorBeam tb && tb.AimHint != null);
            Add("Press <b>[F]</b> to cloak. It drains energy fast - use it to slip past.",
                "Press <b>(Y)</b> to cloak. It drains energy fast - use it to slip past.",
                () => Time.time - startTime > 40f);
            Add("Press <b>[E]</b> to interact. Minigames don't pause the world... hurry!",
                "Press <b>(X)</b> to interact. Minigames don't pause the world... hurry!",
                () => pc && pc.GetComponent<PlayerInteractor>().Current != null);
            // This searches every NPCBrain each frame until some brain is hypnotized.
            Add("Hypnotized humans obey: aim at something and <b>[RIGHT CLICK]</b> to command them. <b>[E]</b> on them wipes their memory.",
                "Hypnotized humans obey: aim at something and <b>(LT)</b> to command them. <b>(X)</b> on them wipes their memory.",
                () => { var bs = FindObjectsByType<NPCBrain>(FindObjectsSortMode.None);
                        return System.Array.Exists(bs, b => b.IsHypnotized); });
            Add("The police are coming! Stun or hypnotize the caller and <b>wipe their memory</b> to cancel the call.",
                "The police are coming! Stun or hypnotize the caller and <b>wipe their memory</b> to cancel the call.",
                () => AlertManager.Instance && AlertManager.Instance.PoliceCalled);
        }

        void Add(string kb, string pad, System.Func<bool> when)
            => hints.Add(new Hint { kb = kb, pad = pad, when = when });

        readonly Queue<Hint> queue = new Queue<Hint>();
        void Update()
        {
            if (!active) return;
            foreach (var h in hints)
                if (!h.shown) { bool fire; try { fire = h.when(); } catch { fire = false; }
                    // Hints that fire in the same frame are queued in list order.
                    if (fire) { h.shown = true; queue.Enqueue(h); } }
            var ws = PlayerController.Instance ? PlayerController.Instance.GetComponent<WeaponSystem>() : null;
            // While the wheel is open the box is hidden and the countdown is paused. Triggers
            // still queue hints above.
            if (ws && ws.WheelOpen) { group.alpha = 0f; return; }
            // A new hint is dequeued only after the current one ends and the player has input
            // focus; otherwise the box stays hidden.
            if (showTimer > 0f)
            {
                // Unscaled time keeps the 7 s display length unchanged by time-scale changes.
                showTimer -= Time.unscaledDeltaTime;
                // Fades in over the first third of a second and out over the last. At showTimer
                // 6.9 the alpha is min(6.9, 0.1)*3 = 0.3, and from 6.67 down to 0.33 it holds at
                // 1.
                group.alpha = Mathf.Clamp01(Mathf.Min(showTimer, 7f - showTimer) * 3f);
            }
            else if (queue.Count > 0 && InputFocus.PlayerHasFocus)
            {
                var h = queue.Dequeue();
                text.text = UsingPad ? h.pad : h.kb;
                showTimer = 7f;
                AudioManager.PlayUI("ui_hint", 0.5f);
            }
            else group.alpha = 0f;
        }
    }
}
