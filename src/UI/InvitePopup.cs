/*
 * Runs a scene-persistent singleton canvas for three things: invite cards, gift cards and a timed
 * notice banner. Ensure creates it lazily. Awake builds the canvas and subscribes to the
 * AccountService invite and gift events, and OnDestroy unsubscribes. Invite cards are stacked at
 * 186-unit steps, and each carries an unscaled expiry time. Update counts these down, rewrites
 * each card's hint and dismisses expired cards through the same Dismiss path used by the buttons.
 * Gift cards destroy themselves after 15 seconds and are pruned from their list in Update.
 */
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.UI
{
    // Game-invite toasts in the top right: big Join/Decline, a hint on how to
    // reach them while playing, and auto-expiry. Also gift toasts and a short
    // banner notice at the top of the screen.
    public class InvitePopup : MonoBehaviour
    {
        /// <summary>
        /// Set only by Ensure.
        /// </summary>
        public static InvitePopup Instance { get; private set; }

        Canvas canvas;
        RectTransform stack;
        Text notice;
        float noticeUntil;
        /// <summary>
        /// Each entry holds the invite, its card and its expiry in unscaled time; the list index is
        /// the card's slot in the stack.
        /// </summary>
        readonly List<(InviteInfo inv, GameObject card, float until)> cards = new List<(InviteInfo, GameObject, float)>();
        /// <summary>
        /// Does nothing if an instance exists. The object survives scene loads, so invites arrive
        /// in any scene.
        /// </summary>
        public static void Ensure()
        {
            if (Instance) return;
            var go = new GameObject("InvitePopup");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<InvitePopup>();
        }

        /// <summary>
        /// Works even if no popup exists yet, because AddComponent inside Ensure runs Awake at once
        /// and creates the notice Text. A new notice replaces the old one and restarts the 5-second
        /// timer.
        /// </summary>
        public static void Notice(string text)
        {
            Ensure();
            Instance.notice.text = text;
            Instance.noticeUntil = Time.unscaledTime + 5f;
        }

        void Awake()
        {
            canvas = UIFactory.CreateCanvas("InviteCanvas", 900, transform);
            stack = UIFactory.Rect("Stack", canvas.transform);
            UIFactory.Place(stack, new Vector2(1, 1), new Vector2(-30, -150), new Vector2(560, 600), new Vector2(1, 1));
            // Notice banner across the top center.
            var noticeBg = UIFactory.Panel("NoticeBg", canvas.transform, new Color(0.04f, 0.05f, 0.12f, 0.92f));
            UIFactory.Place(noticeBg.rectTransform, new Vector2(0.5f, 1), new Vector2(0, -24), new Vector2(1100, 56), new Vector2(0.5f, 1));
            // Keeps the banner from catching clicks.
            noticeBg.raycastTarget = false;
            notice = UIFactory.Text("Notice", noticeBg.transform, "", 26, TextAnchor.MiddleCenter, UIFactory.AlienGreen);
            UIFactory.Stretch(notice.rectTransform, 8);
            AccountService.InviteReceived += Show;
            AccountService.GiftReceived += ShowGift;
        }

        void OnDestroy()
        {
            AccountService.InviteReceived -= Show;
            AccountService.GiftReceived -= ShowGift;
        }

        // A gift is a distinct toast: who, how much, one button, and it stays a few
        // seconds longer so nobody misses it.
        void ShowGift(GiftInfo g)
        {
            var row = UIFactory.Panel("Gift_" + g.id, stack, new Color(0.12f, 0.08f, 0.20f, 0.97f));
            var rt = row.rectTransform;
            // The offset counts both invite and gift cards. For example, one of each already
            // showing places a new gift at -372.
            UIFactory.Place(rt, new Vector2(1, 1), new Vector2(0, -(cards.Count + giftCards.Count) * 186), new Vector2(560, 172), new Vector2(1, 1));
            var stripe = UIFactory.Image("Glow", rt, new Color(1f, 0.8f, 0.3f, 0.9f));
            UIFactory.Place(stripe.rectTransform, new Vector2(0, 0.5f), Vector2.zero, new Vector2(8, 172), new Vector2(0, 0.5f));
            var title = UIFactory.Text("Title", rt, "GIFT! <b>" + g.from + "</b> sent you", 26, TextAnchor.UpperLeft, Color.white);
            UIFactory.Place(title.rectTransform, new Vector2(0, 1), new Vector2(22, -12), new Vector2(520, 36), new Vector2(0, 1));
            var amt = UIFactory.Text("Amount", rt, $"{g.amount:N0} Xeno Credits", 40, TextAnchor.UpperLeft, new Color(1f, 0.85f, 0.35f));
            amt.fontStyle = FontStyle.Bold;
            UIFactory.Place(amt.rectTransform, new Vector2(0, 1), new Vector2(22, -48), new Vector2(520, 52), new Vector2(0, 1));
            var go = row.gameObject;
            var b = UIFactory.Button("Thanks", rt, "THANKS!", () => DismissGift(go),
                new Color(0.55f, 0.35f, 0.80f, 0.95f), 26);
            UIFactory.Place(b.GetComponent<RectTransform>(), new Vector2(1, 0), new Vector2(-22, 16), new Vector2(220, 56), new Vector2(1, 0));
            giftCards.Add(go);
            AudioManager.PlayStinger("stinger_unlock", 0.7f);
            // The entry in giftCards is cleared by the RemoveAll in Update once Unity reports the
            // object destroyed.
            Destroy(go, 15f);
        }

        void DismissGift(GameObject go)
        {
            // Removed from the list before the deferred Destroy, so the list never holds a card
            // that has been dismissed.
            giftCards.Remove(go);
            if (go) Destroy(go);
            AudioManager.PlayUI("ui_tick", 0.5f);
        }
        readonly List<GameObject> giftCards = new List<GameObject>();

        void Show(InviteInfo inv)
        {
            // Invites without a join code are ignored with no reply.
            if (inv == null || string.IsNullOrEmpty(inv.joinCode)) return;
            // Already in that game (or hosting it) — nothing to do.
            if (NetGame.CurrentCode == inv.joinCode)
            {
                // Declined automatically so the server still gets an answer.
                AccountService.RespondInvite(inv, false);
                return;
            }
            var row = UIFactory.Panel("Invite_" + inv.id, stack, new Color(0.05f, 0.09f, 0.16f, 0.97f));
            var rt = row.rectTransform;
            UIFactory.Place(rt, new Vector2(1, 1), new Vector2(0, -cards.Count * 186), new Vector2(560, 172), new Vector2(1, 1));
            var title = UIFactory.Text("Title", rt, $"<b>{inv.from}</b> invited you to co-op!", 28,
                TextAnchor.UpperLeft, Color.white);
            UIFactory.Place(title.rectTransform, new Vector2(0, 1), new Vector2(22, -14), new Vector2(520, 40), new Vector2(0, 1));
            var hint = UIFactory.Text("Hint", rt, "", 20, TextAnchor.UpperLeft, new Color(0.7f, 1f, 0.8f));
            UIFactory.Place(hint.rectTransform, new Vector2(0, 1), new Vector2(22, -54), new Vector2(520, 30), new Vector2(0, 1));
            var join = UIFactory.Button("Join", rt, "JOIN", () => Accept(inv), new Color(0.2f, 0.7f, 0.35f, 0.95f), 26);
            UIFactory.Place(join.GetComponent<RectTransform>(), new Vector2(0, 0), new Vector2(22, 18), new Vector2(240, 60), new Vector2(0, 0));
            var no = UIFactory.Button("No", rt, "NO THANKS", () => Dismiss(inv, true), new Color(0.4f, 0.18f, 0.22f, 0.95f), 24);
            UIFactory.Place(no.GetComponent<RectTransform>(), new Vector2(1, 0), new Vector2(-22, 18), new Vector2(240, 60), new Vector2(1, 0));
            // Lifetime is clamped to 10–120 seconds: secondsLeft 300 gives 120, and 3 gives 10.
            cards.Add((inv, row.gameObject, Time.unscaledTime + Mathf.Clamp(inv.secondsLeft, 10, 120)));
            AudioManager.PlayUI("purchase", 0.5f);
        }

        void Dismiss(InviteInfo inv, bool tellServer)
        {
            int i = cards.FindIndex(c => c.inv == inv);
            // A card that is already gone returns here, so a second click or a later expiry does
            // nothing.
            if (i < 0) return;
            Destroy(cards[i].card);
            cards.RemoveAt(i);
            if (tellServer) AccountService.RespondInvite(inv, false);
            // Re-pack the stack.
            for (int j = 0; j < cards.Count; j++)
                ((RectTransform)cards[j].card.transform).anchoredPosition = new Vector2(0, -j * 186);
        }

        void Accept(InviteInfo inv)
        {
            // Removes the card without sending a decline, so the server gets only the accept
            // below.
            Dismiss(inv, false);
            AccountService.RespondInvite(inv, true);
            // Close the pause menu first if it's open.
            if (PauseMenu.IsPaused) PauseMenu.Instance?.ResumeFromOutside();
            JoinByCode(inv.joinCode);
        }

        public static void JoinByCode(string code)
        {
            // On the title screen the menu joins directly. Otherwise the code is parked on
            // GameManager before leaving.
            var menu = FindAnyObjectByType<MainMenu>();
            if (menu) menu.JoinFromInvite(code);
            else
            {
                // Not on the title screen — go there and let Awake auto-join.
                GameManager.Instance.PendingJoinCode = code;
                GameManager.Instance.LeaveToTitle();
            }
        }

        void Update()
        {
            giftCards.RemoveAll(g => !g);
            // Shows or hides the whole banner background, the notice Text's parent, by the
            // 5-second deadline.
            notice.transform.parent.gameObject.SetActive(Time.unscaledTime < noticeUntil);
            // While playing the cursor is locked, so the buttons need the pause menu.
            bool playing = InputFocus.PlayerHasFocus && Cursor.lockState == CursorLockMode.Locked;
            // Iterates backwards because Dismiss removes entries mid-loop; its re-pack changes
            // only positions, not the indices below i.
            for (int i = cards.Count - 1; i >= 0; i--)
            {
                var (inv, card, until) = cards[i];
                if (Time.unscaledTime > until)
                {
                    Dismiss(inv, false);
                    continue;
                }
                // Found by name each frame; the child named Hint is created in Show.
                var hint = card.transform.Find("Hint").GetComponent<Text>();
                // Rounds up, so 4.2 seconds remaining shows as 5s.
                int secs = Mathf.CeilToInt(until - Time.unscaledTime);
                hint.text = playing
                    ? $"Press {InputHints.Glyph(HintAction.Pause)} to pause, then JOIN   ({secs}s)"
                    : $"Code {inv.joinCode}   ({secs}s)";
            }
        }

    }
}
