/*
 * Builds and runs a bottom-left chat overlay as a lazily created singleton that survives scene
 * loads. Incoming messages enter through Receive, are escaped and coloured, then appended to a
 * capped feed whose lines fade by age each frame. Update shows the canvas only in multiplayer,
 * opens the input on Enter or T while the player holds input focus, and on Enter passes the
 * trimmed text to Send. Send broadcasts through NetGame when one exists or loops back to Receive
 * otherwise. Open pushes onto the input focus stack, and Close schedules the matching pop two
 * updates later.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using AlienGame.Core;
using AlienGame.Net;

namespace AlienGame.UI
{
    /// <summary>
    /// Always-present, bottom-left chat. Messages fade out after a while (like Among Us) but
    /// the whole feed re-appears while you're typing; press Enter to say something, Escape
    /// to put it away. Typing into it never triggers game shortcuts.
    /// </summary>
    public class ChatBox : MonoBehaviour
    {
        const int MaxLines = 7;
        /// <summary>
        /// Seconds before a line is fully gone, including its final two-second fade; see the alpha
        /// formula in Update.
        /// </summary>
        const float LineLife = 12f;

        public static ChatBox Instance { get; private set; }
        /// <summary>
        /// Lets other code skip its own key handling while the input field is active; false when no
        /// instance exists yet.
        /// </summary>
        public static bool Typing => Instance && Instance.typing;
        public static string LastMessage { get; private set; }

        Canvas canvas;
        RectTransform feed;
        InputField input;
        Text voiceText;
        readonly List<Line> lines = new List<Line>();
        bool typing;
        int closeFrames;                      // keep focus for a frame after sending

        class Line { public Text text; public float age; }

        /// <summary>
        /// Safe to call repeatedly; Receive calls it, so the first incoming message can create the
        /// chat.
        /// </summary>
        public static void Ensure()
        {
            if (Instance) return;
            var go = new GameObject("ChatBox");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<ChatBox>();
        }

        void Awake()
        {
            canvas = UIFactory.CreateCanvas("ChatCanvas", 55, transform);
            // Between the room card (top-left) and the Gather button (bottom-right), growing
            // upward so the newest line is always just above the input.
            feed = UIFactory.Rect("Feed", canvas.transform);
            // Bottom-left anchor and pivot make the offsets plain pixel distances from the canvas
            // corner: input at y 180, feed at 230 with 300 pixels of height, voice line at 540
            // above it.
            feed.anchorMin = feed.anchorMax = feed.pivot = new Vector2(0, 0);
            feed.anchoredPosition = new Vector2(24, 230);
            feed.sizeDelta = new Vector2(620, 300);
            var vlg = feed.gameObject.AddComponent<VerticalLayoutGroup>();
            vlg.childAlignment = TextAnchor.LowerLeft;
            vlg.childControlHeight = true; vlg.childControlWidth = true;
            vlg.childForceExpandHeight = false; vlg.spacing = 4;

            // Voice indicator just above the feed — who is speaking near you.
            voiceText = UIFactory.Text("Voice", canvas.transform, "", 22, TextAnchor.LowerLeft, new Color(0.5f, 1f, 0.6f));
            var vrt = voiceText.rectTransform;
            vrt.anchorMin = vrt.anchorMax = vrt.pivot = new Vector2(0, 0);
            vrt.anchoredPosition = new Vector2(24, 540);
            vrt.sizeDelta = new Vector2(620, 30);
            voiceText.gameObject.AddComponent<Shadow>().effectColor = new Color(0, 0, 0, .8f);

            input = UIFactory.Input("ChatInput", canvas.transform,
                "Say something to your crew...", "", 24, 120);
            var irt = input.GetComponent<RectTransform>();
            irt.anchorMin = irt.anchorMax = irt.pivot = new Vector2(0, 0);
            irt.anchoredPosition = new Vector2(24, 180);
            irt.sizeDelta = new Vector2(620, 44);
            input.gameObject.SetActive(false);
        }

        public static void Receive(string sender, string text, Color color)
        {
            // A muted sender's lines are dropped for this player only.
            if (VoiceChat.IsMuted(sender)) return;
            Ensure();
            // LastMessage keeps the unformatted text, while the feed gets a rich-text version
            // where only the sender name is coloured and bold.
            LastMessage = sender + ": " + text;
            Instance.AddLine("<color=#" + ColorUtility.ToHtmlStringRGB(color) + "><b>" + Escape(sender) + ":</b></color> " + Escape(text));
            AlienGame.Audio.AudioManager.PlayUI("ui_click", 0.35f);
        }

        /// <summary>
        /// Angle brackets become look-alike characters so player text cannot open or close
        /// rich-text tags in the feed.
        /// </summary>
        static string Escape(string s) => s.Replace("<", "‹").Replace(">", "›");

        void AddLine(string rich)
        {
            var t = UIFactory.Text("Line", feed, rich, 24, TextAnchor.LowerLeft, Color.white);
            var sh = t.gameObject.AddComponent<Shadow>();
            sh.effectColor = new Color(0, 0, 0, .8f); sh.effectDistance = new Vector2(2, -2);
            lines.Add(new Line { text = t });
            // Oldest lines go first; with MaxLines at 7, the eighth message destroys the first.
            while (lines.Count > MaxLines)
            {
                Destroy(lines[0].text.gameObject);
                lines.RemoveAt(0);
            }
        }

        void Update()
        {
            // Chat is a multiplayer feature — entirely hidden until you're with other players.
            bool live = AlienGame.Net.Net.IsMultiplayer;
            canvas.enabled = live;
            if (!live)
            {
                // The pending focus pop still has to run while hidden, or the entry pushed by Open
                // would stay on the stack.
                if (closeFrames > 0 && --closeFrames == 0)
                    InputFocus.Pop(this);
                if (typing) Close();
                return;
            }

            for (int i = 0; i < lines.Count; i++)
            {
                lines[i].age += Time.unscaledDeltaTime;
                // Example: at age 10 alpha is 1, at 11 it is 0.5, from 12 on it is 0. Ages keep
                // growing while typing, so expired lines vanish again as soon as the input closes.
                float a = typing ? 1f : Mathf.Clamp01((LineLife - lines[i].age) / 2f);
                lines[i].text.color = new Color(1, 1, 1, a);
            }
            if (closeFrames > 0 && --closeFrames == 0)
                InputFocus.Pop(this);

            // Who's speaking to us right now.
            var who = VoiceChat.Speakers();
            voiceText.text = who.Length > 0 ? "((o)) " + who
                : VoiceChat.Status == "Voice unavailable" ? "<color=#FF8888>voice chat unavailable</color>" : "";

            var kb = Keyboard.current;
            if (kb == null) return;

            if (!typing)
            {
                // closeFrames must be zero so the same Enter that just sent a message cannot
                // reopen the input while the focus pop is still pending.
                if ((kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame ||
                     (kb.tKey.wasPressedThisFrame && InputFocus.PlayerHasFocus)) && InputFocus.PlayerHasFocus
                    && closeFrames == 0)
                    Open();
            }
            else
            {
                // Returning here skips the Enter check, so Escape discards the typed text without
                // sending.
                if (kb.escapeKey.wasPressedThisFrame) { Close(); return; }
                if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
                {
                    var msg = input.text.Trim();
                    if (msg.Length > 0) Send(msg);
                    Close();
                }
            }
        }

        void Open()
        {
            typing = true;
            // Paired with the Pop that Update runs once closeFrames, set by Close, counts down to
            // zero.
            InputFocus.Push(this, false);
            input.gameObject.SetActive(true);
            input.text = "";
            input.Select();
            input.ActivateInputField();
        }

        void Close()
        {
            typing = false;
            input.DeactivateInputField();
            input.gameObject.SetActive(false);
            closeFrames = 2;     // let the focus stack hear about the close next frame
        }

        public static void Send(string msg)
        {
            var save = GameManager.Instance ? GameManager.Instance.Save : null;
            // Uses the name Alien when no save is loaded or the saved name is blank; the colour
            // likewise falls back to the default green.
            string sender = save == null || string.IsNullOrWhiteSpace(save.settings.playerName) ? "Alien" : save.settings.playerName;
            Color col = save != null ? save.skinColor : UIFactory.AlienGreen;
            // With no NetGame the message goes straight to Receive so it still appears locally;
            // otherwise ChatRpc gets the same sender, text and colour.
            if (NetGame.Instance)
                NetGame.Instance.ChatRpc(sender, msg, col);
            else
                Receive(sender, msg, col);
        }
    }
}
