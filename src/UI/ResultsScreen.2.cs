/*
 * Builds a mission debrief overlay at runtime. Show creates a fresh GameObject, stores the result
 * and mission info on it, and calls Build. Build takes input focus, adds a canvas with a dimming
 * backdrop and a centered panel, then starts either the success or the failure coroutine based on
 * result.success. The success path reveals score rows one after another, each counting up through
 * CountTo, then stamps a rank badge and shows any unlock text; the failure path shows the reason
 * and a random tip. Both paths finish in Buttons, whose callbacks pop the focus before navigating.
 * All timing uses unscaled time and realtime waits, so the sequence still plays when the time
 * scale is zero.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Missions;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.UI
{
    /// <summary>Mission debrief with a counting score tally and a letter rank stamp.</summary>
    public class ResultsScreen : MonoBehaviour
    {
        MissionResult result;
        MissionInfo info;

        /// <summary>
        /// result must be non-null because Build reads result.success at once; info may be null, in
        /// which case the subtitle is left empty and the finale check in Buttons fails.
        /// </summary>
        public static void Show(MissionResult result, MissionInfo info)
        {
            var go = new GameObject("ResultsScreen");
            var s = go.AddComponent<ResultsScreen>();
            s.result = result; s.info = info;
            s.Build();
        }

        Canvas canvas;
        RectTransform panel;

        void Build()
        {
            // Every button callback in Buttons pops focus with this same component, so each push
            // here is matched by exactly one pop when the player picks an option.
            InputFocus.Push(this);

            canvas = UIFactory.CreateCanvas("ResultsCanvas", 90, transform);
            var dim = UIFactory.Image("Dim", canvas.transform, new Color(0.01f, 0.02f, 0.05f, 0.85f));
            UIFactory.Stretch(dim.rectTransform);
            // The stretched backdrop accepts pointer raycasts across the whole screen, so clicks
            // land on it rather than on elements behind it.
            dim.raycastTarget = true;

            // Line and Value anchor their rows to this 1440x900 panel's top-left corner, so a
            // row's y is a negative offset down from the top.
            panel = UIFactory.Place(UIFactory.Panel("Panel", canvas.transform, new Color(0.05f, 0.06f, 0.12f, 0.97f)).rectTransform,
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1440, 900));

            StartCoroutine(result.success ? Success() : Failure());
        }

        /// <summary>
        /// Places a left-aligned label at x 90 with a left-middle pivot, so y marks the vertical
        /// middle of the row; Value below places its right-aligned text box from x 720 to 1020, so
        /// the numbers line up on a shared right edge.
        /// </summary>
        Text Line(string label, float y, int size = 32, Color? color = null)
        {
            var t = UIFactory.Text("L_" + label, panel, label, size, TextAnchor.MiddleLeft, color ?? Color.white);
            UIFactory.Place(t.rectTransform, new Vector2(0, 1), new Vector2(90, y), new Vector2(700, 50), new Vector2(0, 0.5f));
            return t;
        }
        Text Value(float y, int size = 32, Color? color = null)
        {
            var t = UIFactory.Text("V", panel, "", size, TextAnchor.MiddleRight, color ?? UIFactory.AlienGreen);
            UIFactory.Place(t.rectTransform, new Vector2(0, 1), new Vector2(720, y), new Vector2(300, 50), new Vector2(0, 0.5f));
            return t;
        }

        /// <summary>
        /// Callers yield this enumerator, so each row finishes counting before the next row
        /// appears. Over 0.5 s it lerps from 0 to target; for a target of 2000, 0.2 s in it shows
        /// 800. The tick sound plays once per count, not once per frame.
        /// </summary>
        IEnumerator CountTo(Text t, int target, string suffix = "")
        {
            t.text = "0" + suffix;
            float dur = 0.5f, el = 0;
            AudioManager.PlayUI("score_tick", 0.5f);
            while (el < dur)
            {
                el += Time.unscaledDeltaTime;
                t.text = Mathf.RoundToInt(Mathf.Lerp(0, target, el / dur)).ToString("N0") + suffix;
                yield return null;
            }
            // Writes the exact target at the end, whatever the frame timing was.
            t.text = target.ToString("N0") + suffix;
        }

        IEnumerator Success()
        {
            var b = result.scoreBreakdown;
            var title = UIFactory.Text("Title", panel, "MISSION COMPLETE", 64, TextAnchor.UpperLeft, UIFactory.AlienGreen);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0, 1), new Vector2(80, -40), new Vector2(900, 80), new Vector2(0, 1));
            UIFactory.Place(UIFactory.Text("Sub", panel, info != null ? $"{info.title}  -  {info.location}" : "", 28, TextAnchor.UpperLeft, new Color(0.8f, 0.85f, 1f)).rectTransform,
                new Vector2(0, 1), new Vector2(84, -120), new Vector2(900, 40), new Vector2(0, 1));

            // Score rows start 220 below the panel top and sit 62 apart.
            float y = -220, step = 62;
            yield return new WaitForSecondsRealtime(0.4f);

            // The count is taken as points divided by 500 with integer division, so both 1500 and
            // 1700 display 3.
            int objCount = b.objectivePoints / 500;
            Line($"Objectives completed ({objCount})", y); yield return CountTo(Value(y), b.objectivePoints); y -= step;
            Line($"Bonus objectives ({result.bonusDone}/{result.bonusTotal})", y); yield return CountTo(Value(y), b.bonusPoints); y -= step;
            Line("Extra specimens", y); yield return CountTo(Value(y), b.specimenPoints); y -= step;
            // The par time comes from MissionController.Instance.parSeconds only when info is
            // non-null and a controller exists; otherwise it shows 420 seconds.
            Line("Speed  (" + PauseMenu.FormatTime(result.timeSeconds) + "  par " +
                PauseMenu.FormatTime(info != null ? (MissionController.Instance ? MissionController.Instance.parSeconds : 420) : 420) + ")", y);
            yield return CountTo(Value(y), b.speedPoints); y -= step;

            // Ghost and Sneaky get their own wording, and any other rating falls through to MESSY.
            string stealthTxt = b.stealth == Save.StealthRating.Ghost ? "GHOST (never spotted)"
                : b.stealth == Save.StealthRating.Sneaky ? $"SNEAKY (spotted {result.timesSpotted}x)" : "MESSY (police called)";
            Line("Stealth: " + stealthTxt, y, 32, b.stealth == Save.StealthRating.Ghost ? UIFactory.AlienCyan : Color.white);
            yield return CountTo(Value(y), b.stealthPoints); y -= step;

            Line("Pacifist (no stuns)", y); yield return CountTo(Value(y), b.pacifistPoints); y -= step;

            // Separator + total.
            var sep = UIFactory.Place(UIFactory.Image("Sep", panel, new Color(1, 1, 1, 0.3f)).rectTransform, new Vector2(0, 1), new Vector2(90, y + 24), new Vector2(930, 3), new Vector2(0, 0.5f));
            // The separator is drawn 24 above the current y, then y drops a further 20 so the
            // total row sits clear of it.
            y -= 20;
            Line("TOTAL SCORE", y, 42).fontStyle = FontStyle.Bold;
            var total = Value(y, 46, Color.white); total.fontStyle = FontStyle.Bold;
            yield return CountTo(total, b.total);
            y -= step + 10;

            Line("Xeno Credits earned", y, 32, UIFactory.Warning);
            yield return CountTo(Value(y, 34, UIFactory.Warning), result.creditsEarned, " ¢");

            // Rank stamp.
            yield return new WaitForSecondsRealtime(0.3f);
            // The circle uses the rank colour at a quarter of its alpha. The ring and letter are
            // stretched children of it, so the stamp scaling below enlarges all three together.
            var rankBg = UIFactory.Image("RankBg", panel, RankColor(b.rank) * new Color(1, 1, 1, 0.25f), UIFactory.CircleSprite);
            UIFactory.Place(rankBg.rectTransform, new Vector2(1, 1), new Vector2(-190, -300), new Vector2(260, 260));
            var ring = UIFactory.Image("RankRing", rankBg.transform, RankColor(b.rank), UIFactory.RingSprite);
            UIFactory.Stretch(ring.rectTransform);
            var rank = UIFactory.Text("Rank", rankBg.transform, b.rank, 170, TextAnchor.MiddleCenter, RankColor(b.rank));
            UIFactory.Stretch(rank.rectTransform); rank.fontStyle = FontStyle.Bold;
            UIFactory.Place(UIFactory.Text("RankLbl", panel, "RANK", 28, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.7f)).rectTransform,
                new Vector2(1, 1), new Vector2(-190, -460), new Vector2(260, 40));

            if (result.newBest)
            {
                var nb = UIFactory.Text("NewBest", panel, "NEW BEST!", 32, TextAnchor.MiddleCenter, UIFactory.Warning);
                UIFactory.Place(nb.rectTransform,
                    new Vector2(1, 1), new Vector2(-190, -505), new Vector2(300, 40)); nb.fontStyle = FontStyle.Bold;
            }

            if (!string.IsNullOrEmpty(result.unlockedWeapon))
            {
                // For the id "auto_switch" the text depends on whether the save already owns
                // "pistol". The id "pistol" has its own message, and any other non-empty id shows
                // the disintegrator text.
                string unlockTxt = result.unlockedWeapon == "auto_switch"
                    ? (Core.GameManager.Instance.Save.HasWeapon("pistol")
                        ? "<b>NEW GADGET:</b>\nTHE SWITCH\n<size=22>Your Earthling Pistol is now fully automatic - 16 rounds a second!</size>"
                        : "<b>NEW GADGET:</b>\nTHE SWITCH\n<size=22>Makes the Earthling Pistol fully automatic. (Earn the pistol by beating the secret Moon boss.)</size>")
                    : result.unlockedWeapon == "pistol" ? "<b>SECRET WEAPON UNLOCKED:</b>\nEARTHLING PISTOL\n<size=22>A crude human handgun. It actually hurts people!</size>"
                    : "<b>NEW WEAPON UNLOCKED:</b>\nDISINTEGRATOR LASER\n<size=22>It's in your gadget wheel - hold fire to melt anything.</size>";
                UIFactory.Place(UIFactory.Text("NewWeapon", panel, unlockTxt, 30, TextAnchor.MiddleCenter, new Color(1f, 0.35f, 0.3f)).rectTransform,
                    new Vector2(1, 1), new Vector2(-190, -590), new Vector2(460, 120));
                AudioManager.PlayUI("purchase", 0.9f);
            }

            AudioManager.PlayUI("rank_stamp", 0.9f);
            Rumble.Pulse(0.5f, 0.5f, 0.3f);
            // Stamp punch.
            float t = 0;
            // Shrinks the badge from 2.2x to 1x over 0.25 s; halfway through, at 0.125 s, the
            // scale is 1.6. The lerp clamps, so the last frame lands on exactly 1.
            while (t < 0.25f) { t += Time.unscaledDeltaTime; rankBg.rectTransform.localScale = Vector3.one * Mathf.Lerp(2.2f, 1f, t / 0.25f); yield return null; }

            // The buttons appear only after the whole tally and stamp have played.
            Buttons(true);
        }

        /// <summary>
        /// S is gold, A green, B blue, C lilac, and any other string is grey.
        /// </summary>
        static Color RankColor(string r) => r switch
        {
            "S" => new Color(1f, 0.85f, 0.2f), "A" => new Color(0.4f, 1f, 0.5f), "B" => new Color(0.4f, 0.8f, 1f), "C" => new Color(0.9f, 0.7f, 1f), _ => new Color(0.8f, 0.8f, 0.8f)
        };

        IEnumerator Failure()
        {
            var t = UIFactory.Text("Title", panel, "MISSION FAILED", 72, TextAnchor.MiddleCenter, UIFactory.Danger);
            t.fontStyle = FontStyle.Bold;
            UIFactory.Place(t.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 220), new Vector2(1000, 100));
            UIFactory.Place(UIFactory.Text("Reason", panel, result.failReason, 34, TextAnchor.MiddleCenter, Color.white).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0, 80), new Vector2(1000, 120));
            UIFactory.Place(UIFactory.Text("Tip", panel, RandomTip(), 26, TextAnchor.MiddleCenter, new Color(0.7f, 1f, 0.8f)).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0, -60), new Vector2(1000, 120));
            // The short pause before the buttons lets the failure text show first.
            yield return new WaitForSecondsRealtime(0.5f);
            Buttons(false);
        }

        static string RandomTip()
        {
            string[] tips = { "TIP: Stun a human before they reach the phone and the police never get called.",
                "TIP: Hypnotize the caller and wipe their memory to cancel the police!",
                "TIP: Throw props with the tractor beam (right-click) to lure humans away.",
                "TIP: Sneak (Ctrl / B) and stay out of the light. Watch the eye icon by your energy bar.",
                "TIP: The dog's barking tells the humans where you are. Deal with the dog first." };
            // The integer Random.Range excludes its maximum, so the index covers all five tips
            // from 0 to 4.
            return tips[Random.Range(0, tips.Length)];
        }

        void Buttons(bool success)
        {
            // Clients that are not the server get only a waiting note and a Leave button, then
            // return early, so only the host sees Continue and Retry.
            if (!Net.Net.IsServer)
            {
                UIFactory.Place(UIFactory.Text("Waiting", panel, "Waiting for the host to continue...", 30, TextAnchor.MiddleCenter, UIFactory.Warning).rectTransform,
                    new Vector2(0.5f, 0), new Vector2(-150, 88), new Vector2(700, 50));
                var leave = UIFactory.Button("Leave", panel, "LEAVE GAME",
                    () => { InputFocus.Pop(this); GameManager.Instance.LeaveToTitle(); }, new Color(0.55f, 0.2f, 0.25f, 0.95f), 28);
                UIFactory.Place(leave.GetComponent<RectTransform>(), new Vector2(0.5f, 0), new Vector2(380, 50), new Vector2(300, 76), new Vector2(0.5f, 0));
                UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(leave.gameObject);
                return;
            }

            // The finale needs a success, non-null info and the id "m10_summit"; then Continue
            // loads the "Finale" scene instead of returning to the hub.
            bool finale = success && info != null && info.id == "m10_summit";
            var cont = UIFactory.Button("Continue", panel, finale ? "CLAIM EARTH" : "RETURN TO MOTHERSHIP",
                () => { InputFocus.Pop(this); if (finale) GameManager.Instance.LoadScene("Finale", new Color(0.4f, 1f, 0.5f), 1.2f); else GameManager.Instance.ReturnToHub(); },
                new Color(0.2f, 0.7f, 0.35f, 0.95f), 30);
            UIFactory.Place(cont.GetComponent<RectTransform>(), new Vector2(0.5f, 0), new Vector2(200, 50), new Vector2(460, 76), new Vector2(0.5f, 0));
            var retry = UIFactory.Button("Retry", panel, success ? "PLAY AGAIN" : "RETRY MISSION",
                () => { InputFocus.Pop(this); if (MissionController.Instance) MissionController.Instance.Retry(); },
                new Color(0.2f, 0.3f, 0.55f, 0.95f), 30);
            UIFactory.Place(retry.GetComponent<RectTransform>(), new Vector2(0.5f, 0), new Vector2(-280, 50), new Vector2(400, 76), new Vector2(0.5f, 0));
            // Keyboard and gamepad selection starts on Continue after a success and on Retry after
            // a failure.
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(success ? cont.gameObject : retry.gameObject);
        }
    }
}
