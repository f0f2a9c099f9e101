/*
 * Shows short control hints in a panel at the bottom of the screen, each the first time its
 * trigger becomes true. Begin builds the panel and registers the hints in order. Update then polls
 * every unshown hint each frame, queues newly triggered ones, and shows them one at a time for
 * seven seconds with a fade at each end. It pauses while the weapon wheel is open and waits while
 * the player lacks input focus.
 */
using System;
using System.Collections.Generic;
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Minigames;
using AlienGame.Player;
using AlienGame.UI;
using AlienGame.Weapons;
using UnityEngine;
using UnityEngine.UI;

// A quiet tutorial layer for Lost Wages: tiny hint boxes pop up at the bottom of
// the screen as the player gets to each bit of new kit - some in their first
// minute, others the first time the situation comes up. Never more than one
// at a time, hidden while the gadget wheel is open.

namespace AlienGame.Missions
{
    public class TutorialHints : MonoBehaviour
    {
        /// <summary>
        /// shown is set when the trigger first fires, so each hint is queued at most once even if
        /// its condition later flips back and forth.
        /// </summary>
        class Hint
        {
            public string kb, pad;            // text shown with keyboard hints / with a gamepad
            public Func<bool> when;           // triggers the hint once true
            public bool shown;
        }

        /// <summary>
        /// Registration order is also the order triggers are checked, and so the queue order for
        /// hints that fire in the same frame.
        /// </summary>
        readonly List<Hint> hints = new List<Hint>();
        readonly Queue<Hint> queue = new Queue<Hint>();
        Canvas canvas;
        CanvasGroup group;
        Text text;
        /// <summary>
        /// Above zero means a hint is on screen, and nothing else is dequeued.
        /// </summary>
        float showTimer;
        bool active;
        float startTime;

        bool UsingPad => InputHints.UsingGamepad;

        /// <summary>
        /// Must run before Update does anything: Update returns until active is set, and it uses
        /// the group and text made here.
        /// </summary>
        public void Begin()
        {
            active = true;
            startTime = Time.time;
            canvas = UIFactory.CreateCanvas("TutorialCanvas", 20, transform);
            var box = UIFactory.Panel("HintBg", canvas.transform, new Color(0.03f, 0.08f, 0.06f, 0.88f));
            UIFactory.Place(box.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 170), new Vector2(980, 110), new Vector2(0.5f, 0f));
            group = box.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0;
            text = UIFactory.Text("HintText", box.transform, "", 28, TextAnchor.MiddleCenter, Color.white);
            UIFactory.Stretch(text.rectTransform, 16);

            // Looked up once here and captured by the tractor beam and interact triggers, so those
            // two only see a player that exists when Begin runs.
            var pc = PlayerController.Instance;
            var ws = pc ? pc.GetComponent<WeaponSystem>() : null;
            Add("Move with <b>[W A S D]</b>. Hold <b>[CTRL]</b> to sneak quietly. Sprinting is LOUD.",
                "Move with <b>(Left Stick)</b>. Press <b>(B)</b> to sneak quietly. Sprinting is LOUD.", () => Time.time - startTime > 0.5f);
            Add("The <b>eye</b> next to your energy shows how visible you are. Stick to the shadows!",
                "The <b>eye</b> next to your energy shows how visible you are. Stick to the shadows!", () => Time.time - startTime > 9f);
            Add("Hold <b>[TAB]</b> to open the gadget wheel. Time slows while it's open.",
                "Hold <b>(RB)</b> and use the right stick to open the gadget wheel.", () => Time.time - startTime > 18f);
            Add("A <color=#FFD866>?</color> means a human is getting suspicious. At <color=#FF6666>!</color> they run for the phone - stun them first!",
                "A <color=#FFD866>?</color> means a human is getting suspicious. At <color=#FF6666>!</color> they run for the phone - stun them first!",
                () => NPCPerception.All.Exists(p => p && p.Suspicion > 0.15f));
            Add("Tractor Beam: hold <b>[LEFT CLICK]</b> to lift. <b>[RIGHT CLICK]</b> beams a specimen up to the mothership!",
                "Tractor Beam: hold <b>(RT)</b> to lift. <b>(LT)</b> beams a specimen up to the mothership!",
                () => ws && ws.Current is TractorBeam b && b.AimHint != null);
            Add("Press <b>[F]</b> to cloak. It drains energy fast - use it to slip past.",
                "Press <b>(Y)</b> to cloak. It drains energy fast - use it to slip past.", () => Time.time - startTime > 40f);
            Add("Press <b>[E]</b> to interact. Minigames don't pause the world... hurry!",
                "Press <b>(X)</b> to interact. Minigames don't pause the world... hurry!",
                () => pc && pc.GetComponent<PlayerInteractor>().Current != null);
            Add("Hypnotized humans obey: aim at something and <b>[RIGHT CLICK]</b> to command them. <b>[E]</b> on them wipes their memory.",
                "Hypnotized humans obey: aim at something and <b>(LT)</b> to command them. <b>(X)</b> on them wipes their memory.",
                () => Array.Exists(FindObjectsByType<NPCBrain>(FindObjectsSortMode.None), b => b.IsHypnotized));
            Add("The police are coming! Stun or hypnotize the caller and <b>wipe their memory</b> to cancel the call.",
                "The police are coming! Stun or hypnotize the caller and <b>wipe their memory</b> to cancel the call.",
                () => AlertManager.Instance && AlertManager.Instance.PoliceCalled);
        }

        void Add(string kb, string pad, Func<bool> when) => hints.Add(new Hint { kb = kb, pad = pad, when = when });

        void Update()
        {
            if (!active) return;
            // Trigger newly-true hints in order
            foreach (var h in hints)
            {
                if (h.shown) continue;
                bool now;
                // A throwing trigger, such as a player with no PlayerInteractor, counts as false
                // and is retried next frame.
                try { now = h.when(); } catch { now = false; }
                if (now) { h.shown = true; queue.Enqueue(h); }
            }
            // Show the next one when idle and the wheel's closed and nothing important's happening
            var ws = PlayerController.Instance ? PlayerController.Instance.GetComponent<WeaponSystem>() : null;
            // Returning before the timer step freezes the hint's remaining time while the wheel is
            // open.
            if (ws && ws.WheelOpen) { group.alpha = 0; return; }
            if (showTimer > 0)
            {
                // Unscaled, so the seven seconds hold while time is slowed.
                showTimer -= Time.unscaledDeltaTime;
                // Fades over a third of a second at each end: with 6.9 s left, min(6.9, 0.1) × 3 =
                // 0.3; at 3.5 s left, 10.5 clamps to 1.
                group.alpha = Mathf.Clamp01(Mathf.Min(showTimer, 7f - showTimer) * 3f);
                return;
            }
            if (queue.Count > 0 && InputFocus.PlayerHasFocus)
            {
                var h = queue.Dequeue();
                // Wording follows the input device in use when the hint is displayed, not when it
                // triggered.
                text.text = UsingPad ? h.pad : h.kb;
                // Must match the 7 in the fade formula above.
                showTimer = 7f;
                AudioManager.PlayUI("ui_hint", 0.5f);
                return;
            }
            group.alpha = 0;
        }
    }
}
