/*
 * Builds the end-of-mission results overlay at runtime and animates it in. Show creates a host
 * object, fills in the result and mission info, then calls Build. Build makes the canvas and a
 * centered panel, then starts one of four coroutines: endless, failure, dungeon or regular
 * success. Each coroutine adds rows top-down and counts numbers up on unscaled time, so the
 * animation keeps running even if Time.timeScale is zero. Each coroutine ends by calling Buttons.
 * InputFocus is pushed in Build, and every button path that leaves the screen pops it first.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Save;
using AlienGame.Audio;

namespace AlienGame.UI
{
    /// <summary>
    /// A self-building overlay. It needs no scene setup, because every element is created in code
    /// as a child of this object's canvas.
    /// </summary>
    public class ResultsScreen : MonoBehaviour
    {
        /// <summary>
        /// Set by Show before Build runs. Build reads result.missionId right away, so it must not
        /// be null at that point.
        /// </summary>
        MissionResult result;
        MissionInfo info;
        Canvas canvas;
        /// <summary>
        /// Parent and coordinate space for every row, tag, rank stamp and button. Row y values are
        /// offsets down from its top edge.
        /// </summary>
        RectTransform panel;

        /// <summary>
        /// Always creates a fresh object. It assigns both fields before calling Build, because
        /// Build picks the sequence from result.
        /// </summary>
        public static void Show(MissionResult result, MissionInfo info)
        {
            var go = new GameObject("ResultsScreen");
            var rs = go.AddComponent<ResultsScreen>();
            rs.result = result;
            rs.info = info;
            rs.Build();
        }

        void Build()
        {
            // Pushed before any UI exists. Each button handler that leaves the screen pops this
            // same component.
            InputFocus.Push(this, false);
            canvas = UIFactory.CreateCanvas("ResultsCanvas", 90, transform);
            var dim = UIFactory.Image("Dim", canvas.transform, new Color(0.01f, 0.02f, 0.05f, 0.85f));
            UIFactory.Stretch(dim.rectTransform);
            // Makes the full-screen dim image a UI raycast target, so pointer events land on it
            // rather than on UI elements behind the overlay.
            dim.raycastTarget = true;
            panel = UIFactory.Panel("Panel", canvas.transform, new Color(0.05f, 0.06f, 0.12f, 0.97f)).rectTransform;
            // Centers a 1440×900 panel on the canvas.
            UIFactory.Place(panel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1440, 900));

            // The order of these checks matters. An endless run always gets EndlessRun, even when
            // success is false. A failed dungeon shows Failure, not DungeonRun.
            if (result.missionId == MissionCatalog.Endless.id) StartCoroutine(EndlessRun());
            else if (!result.success) StartCoroutine(Failure());
            else if (MissionCatalog.IsDungeon(info)) StartCoroutine(DungeonRun());
            else StartCoroutine(Success());
        }

        /// <summary>
        /// Adds a left-aligned label 90 units in from the panel's left edge. Its pivot is at the
        /// left middle, so y marks the row's vertical center below the panel top.
        /// </summary>
        Text Line(string label, float y, int size = 32, Color? color = null)
        {
            var t = UIFactory.Text("L_" + label, panel, label, size, TextAnchor.MiddleLeft, color ?? Color.white);
            UIFactory.Place(t.rectTransform, new Vector2(0, 1), new Vector2(90, y), new Vector2(700, 50), new Vector2(0, 0.5f));
            return t;
        }
        /// <summary>
        /// Adds an empty right-aligned value box spanning x 720–1020 on the same row. Callers fill
        /// it directly or through CountTo.
        /// </summary>
        Text Value(float y, int size = 32, Color? color = null)
        {
            var t = UIFactory.Text("V", panel, "", size, TextAnchor.MiddleRight, color ?? UIFactory.AlienGreen);
            UIFactory.Place(t.rectTransform, new Vector2(0, 1), new Vector2(720, y), new Vector2(300, 50), new Vector2(0, 0.5f));
            return t;
        }
        /// <summary>
        /// Animates the text from 0 to target over 0.5 real seconds. For example, with target 1500,
        /// at 0.25 s the text shows 750. Lerp clamps, so it never overshoots, and a negative target
        /// counts down. N0 adds culture-dependent digit grouping. After the loop ends, the text is
        /// set to the exact target plus the suffix.
        /// </summary>
        IEnumerator CountTo(Text t, int target, string suffix = "")
        {
            float dur = 0.5f, el = 0;
            AudioManager.PlayUI("score_tick", 0.5f);
            while (el < dur) { el += Time.unscaledDeltaTime; t.text = Mathf.RoundToInt(Mathf.Lerp(0, target, el / dur)).ToString("N0") + suffix; yield return null; }
            t.text = target.ToString("N0") + suffix;
        }

        /// <summary>
        /// Places a bold grade letter at x 1030, just right of the value box. RankColor picks its
        /// color, so unknown grades show grey.
        /// </summary>
        Text GradeTag(float y, string grade)
        {
            var g = UIFactory.Text("G", panel, grade, 34, TextAnchor.MiddleCenter, RankColor(grade));
            g.fontStyle = FontStyle.Bold;
            UIFactory.Place(g.rectTransform, new Vector2(0, 1), new Vector2(1030, y), new Vector2(60, 50), new Vector2(0, 0.5f));
            return g;
        }

        /// <summary>
        /// Dungeon sequence. It shows clear, speed and damage-taken rows, each with a grade tag.
        /// Damage dealt, total and credits have no tag. The sequence ends with the animated rating
        /// stamp and the host or client buttons.
        /// </summary>
        IEnumerator DungeonRun()
        {
            var sb = result.scoreBreakdown;
            var title = UIFactory.Text("Title", panel, "DUNGEON CLEARED", 64, TextAnchor.MiddleLeft, UIFactory.AlienGreen);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0, 1), new Vector2(80, -40), new Vector2(900, 80), new Vector2(0, 1));
            UIFactory.Place(UIFactory.Text("Sub", panel, info != null ? $"{info.title}  -  {info.location}" : "", 28, TextAnchor.MiddleLeft, new Color(0.8f, 0.85f, 1f)).rectTransform,
                new Vector2(0, 1), new Vector2(84, -120), new Vector2(900, 40), new Vector2(0, 1));

            // Rows sit 66 units apart: -220, -286, -352 and so on. Each yield makes the next row
            // appear only after the previous count finishes.
            float y = -220, step = 66;
            yield return new WaitForSecondsRealtime(0.4f);
            var dd = AlienGame.Missions.Dungeon.DungeonDirector.Instance;
            // Par comes from the active DungeonDirector. When none exists, it falls back to 600
            // seconds.
            float par = dd ? AlienGame.Missions.Dungeon.DungeonRating.ParSeconds(dd) : 600f;

            Line("Clear  (" + result.clearPercent + "%  -  " + result.bonusDone + "/" + result.bonusTotal + " hostiles down)", y);
            yield return CountTo(Value(y), sb.objectivePoints); GradeTag(y, AlienGame.Missions.Dungeon.DungeonRating.Grade(sb.objectivePoints)); y -= step;

            Line("Speed  (" + PauseMenu.FormatTime(result.timeSeconds) + "  par " + PauseMenu.FormatTime(par) + ")", y);
            yield return CountTo(Value(y), sb.speedPoints);
            GradeTag(y, AlienGame.Missions.Dungeon.DungeonRating.Grade(sb.speedPoints)); y -= step;

            string crew = result.playerCount > 1 ? "crew of " + result.playerCount : "solo";
            // The damage-taken row prints result.timesSpotted as hp. Its score is
            // sb.stealthPoints.
            Line("Damage taken  (" + result.timesSpotted.ToString("N0") + " hp, " + crew + ")", y);
            yield return CountTo(Value(y), sb.stealthPoints);
            GradeTag(y, AlienGame.Missions.Dungeon.DungeonRating.Grade(sb.stealthPoints)); y -= step;

            Line("Damage dealt", y, 32, new Color(0.8f, 0.85f, 1f));
            yield return CountTo(Value(y, 32, new Color(1f, 0.55f, 0.45f)), result.damageDealt, " hp"); y -= step;

            // The separator sits 24 units above the current y. Then y drops a further 20, so TOTAL
            // SCORE has extra space above it.
            var sep = UIFactory.Image("Sep", panel, new Color(1, 1, 1, 0.3f));
            UIFactory.Place(sep.rectTransform, new Vector2(0, 1), new Vector2(90, y + 24), new Vector2(930, 3), new Vector2(0, 0.5f));
            y -= 20;
            Line("TOTAL SCORE", y, 42).fontStyle = FontStyle.Bold;
            var tv = Value(y, 46, Color.white);
            tv.fontStyle = FontStyle.Bold;
            yield return CountTo(tv, sb.total);
            y -= step + 10;
            Line("Xeno Credits earned", y, 32, UIFactory.Warning);
            yield return CountTo(Value(y, 34, UIFactory.Warning), result.creditsEarned, " ¢");

            yield return new WaitForSecondsRealtime(0.3f);
            // Multiplying by (1,1,1,0.25) keeps the rank hue but cuts the background disc to a
            // quarter of its alpha.
            var rankBg = UIFactory.Image("RankBg", panel, RankColor(sb.rank) * new Color(1, 1, 1, 0.25f), UIFactory.CircleSprite);
            UIFactory.Place(rankBg.rectTransform, new Vector2(1, 1), new Vector2(-140, -300), new Vector2(240, 240));
            UIFactory.Stretch(UIFactory.Image("RankRing", rankBg.transform, RankColor(sb.rank), UIFactory.RingSprite).rectTransform);
            var rankT = UIFactory.Text("Rank", rankBg.transform, sb.rank, 170, TextAnchor.MiddleCenter, RankColor(sb.rank));
            UIFactory.Stretch(rankT.rectTransform);
            rankT.fontStyle = FontStyle.Bold;
            UIFactory.Place(UIFactory.Text("RankLbl", panel, "DUNGEON RATING", 28, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.7f)).rectTransform,
                new Vector2(1, 1), new Vector2(-140, -450), new Vector2(280, 40), Vector2.zero);
            if (result.newBest)
            {
                var nb = UIFactory.Text("NewBest", panel, "NEW BEST!", 32, TextAnchor.MiddleCenter, UIFactory.Warning);
                UIFactory.Place(nb.rectTransform, new Vector2(1, 1), new Vector2(-140, -495), new Vector2(280, 40), Vector2.zero);
                nb.fontStyle = FontStyle.Bold;
            }
            // Stamp effect: the sound and a Rumble pulse fire, then the disc scales from 2.2 down
            // to 1 over 0.25 s. At 0.125 s the scale is 1.6. Lerp clamps, so the scale ends at
            // exactly 1.
            AudioManager.PlayUI("rank_stamp", 0.9f); Rumble.Pulse(0.5f, 0.5f, 0.3f);
            float t = 0;
            while (t < 0.25f) { t += Time.unscaledDeltaTime; rankBg.rectTransform.localScale = Vector3.one * Mathf.Lerp(2.2f, 1f, t / 0.25f); yield return null; }
            Buttons(true);
        }

        /// <summary>
        /// Regular success sequence. It shows six scored rows, then total and credits, then the
        /// rank stamp. An optional unlock banner comes next, then the buttons.
        /// </summary>
        IEnumerator Success()
        {
            var sb = result.scoreBreakdown;
            var title = UIFactory.Text("Title", panel, "MISSION COMPLETE", 64, TextAnchor.MiddleLeft, UIFactory.AlienGreen);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0, 1), new Vector2(80, -40), new Vector2(900, 80), new Vector2(0, 1));
            UIFactory.Place(UIFactory.Text("Sub", panel, info != null ? $"{info.title}  -  {info.location}" : "", 28, TextAnchor.MiddleLeft, new Color(0.8f, 0.85f, 1f)).rectTransform,
                new Vector2(0, 1), new Vector2(84, -120), new Vector2(900, 40), new Vector2(0, 1));

            // The step is 62 here, tighter than the 66 in the other sequences, to fit six rows
            // before the total.
            float y = -220, step = 62;
            yield return new WaitForSecondsRealtime(0.4f);
            // Integer division of objective points by 500. For example, 1750 points gives a count
            // of 3.
            int objCount = sb.objectivePoints / 500;
            Line($"Objectives completed ({objCount})", y); yield return CountTo(Value(y), sb.objectivePoints); y -= step;
            Line($"Bonus objectives ({result.bonusDone}/{result.bonusTotal})", y); yield return CountTo(Value(y), sb.bonusPoints); y -= step;
            Line("Extra specimens", y); yield return CountTo(Value(y), sb.specimenPoints); y -= step;
            // Par comes from MissionController. It is 420 seconds when info is null or no
            // MissionController instance exists.
            Line("Speed  (" + PauseMenu.FormatTime(result.timeSeconds) + "  par " + PauseMenu.FormatTime(info != null ? (MissionController.Instance ? MissionController.Instance.parSeconds : 420f) : 420f) + ")", y); yield return CountTo(Value(y), sb.speedPoints); y -= step;
            // Only Ghost and Sneaky have their own wording. Any other rating shows the MESSY text.
            // Only Ghost tints the label cyan.
            string stealthWord = sb.stealth == StealthRating.Ghost ? "GHOST (never spotted)" : sb.stealth == StealthRating.Sneaky ? $"SNEAKY (spotted {result.timesSpotted}x)" : "MESSY (police called)";
            Line("Stealth: " + stealthWord, y, 32, sb.stealth == StealthRating.Ghost ? UIFactory.AlienCyan : Color.white);
            yield return CountTo(Value(y), sb.stealthPoints); y -= step;
            Line("Pacifist (no stuns)", y); yield return CountTo(Value(y), sb.pacifistPoints); y -= step;

            var sep = UIFactory.Image("Sep", panel, new Color(1, 1, 1, 0.3f));
            UIFactory.Place(sep.rectTransform, new Vector2(0, 1), new Vector2(90, y + 24), new Vector2(930, 3), new Vector2(0, 0.5f));
            y -= 20;
            Line("TOTAL SCORE", y, 42).fontStyle = FontStyle.Bold;
            var tv = Value(y, 46, Color.white); tv.fontStyle = FontStyle.Bold;
            yield return CountTo(tv, sb.total); y -= step + 10;
            Line("Xeno Credits earned", y, 32, UIFactory.Warning);
            yield return CountTo(Value(y, 34, UIFactory.Warning), result.creditsEarned, " ¢");

            // Rank stamp
            yield return new WaitForSecondsRealtime(0.3f);
            var rankBg = UIFactory.Image("RankBg", panel, RankColor(sb.rank) * new Color(1, 1, 1, 0.25f), UIFactory.CircleSprite);
            UIFactory.Place(rankBg.rectTransform, new Vector2(1, 1), new Vector2(-190, -300), new Vector2(260, 260));
            UIFactory.Stretch(UIFactory.Image("RankRing", rankBg.transform, RankColor(sb.rank), UIFactory.RingSprite).rectTransform);
            var rankT = UIFactory.Text("Rank", rankBg.transform, sb.rank, 170, TextAnchor.MiddleCenter, RankColor(sb.rank));
            UIFactory.Stretch(rankT.rectTransform);
            rankT.fontStyle = FontStyle.Bold;
            UIFactory.Place(UIFactory.Text("RankLbl", panel, "RANK", 28, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.7f)).rectTransform,
                new Vector2(1, 1), new Vector2(-190, -460), new Vector2(260, 40), Vector2.zero);
            if (result.newBest)
            {
                var nb = UIFactory.Text("NewBest", panel, "NEW BEST!", 32, TextAnchor.MiddleCenter, UIFactory.Warning);
                UIFactory.Place(nb.rectTransform, new Vector2(1, 1), new Vector2(-190, -505), new Vector2(300, 40), Vector2.zero);
                nb.fontStyle = FontStyle.Bold;
            }
            // Shown only for a non-empty id. "blower", "auto_switch" and "pistol" each get their
            // own text. For "auto_switch", the text depends on whether the save already has
            // "pistol". Any other id shows the disintegrator text.
            if (!string.IsNullOrEmpty(result.unlockedWeapon))
            {
                UIFactory.Place(UIFactory.Text("NewWeapon", panel,
                    result.unlockedWeapon == "blower" ? $"<b>THE MOWNARCH'S HAUL:</b>\nLEAF BLOWER\n<size=22>+ Lawn Lord wardrobe, 2 skins, a trophy and {50000:N0} bonus credits!</size>"
                    : result.unlockedWeapon == "auto_switch"
                        ? (GameManager.Instance.Save.HasWeapon("pistol") ? "<b>NEW GADGET:</b>\nTHE SWITCH\n<size=22>Your Earthling Pistol is now fully automatic - 16 rounds a second!</size>" : "<b>NEW GADGET:</b>\nTHE SWITCH\n<size=22>Makes the Earthling Pistol fully automatic. (Earn the pistol by beating the secret Moon boss.)</size>")
                    : result.unlockedWeapon == "pistol" ? "<b>SECRET WEAPON UNLOCKED:</b>\nEARTHLING PISTOL\n<size=22>A crude human handgun. It actually hurts people!</size>"
                    : "<b>NEW WEAPON UNLOCKED:</b>\nDISINTEGRATOR LASER\n<size=22>It's in your gadget wheel - hold fire to melt anything.</size>",
                    30, TextAnchor.MiddleCenter, new Color(1f, 0.35f, 0.3f)).rectTransform, new Vector2(1, 1), new Vector2(-190, -590), new Vector2(460, 120), Vector2.zero);
                // The purchase sound plays in addition to the stamp sound that follows.
                AudioManager.PlayUI("purchase", 0.9f);
            }
            AudioManager.PlayUI("rank_stamp", 0.9f); Rumble.Pulse(0.5f, 0.5f, 0.3f);
            float t = 0;
            while (t < 0.25f) { t += Time.unscaledDeltaTime; rankBg.rectTransform.localScale = Vector3.one * Mathf.Lerp(2.2f, 1f, t / 0.25f); yield return null; }

            Buttons(true);
        }

        /// <summary>
        /// Endless sequence. It has no rank stamp or scale animation. Instead, it ends with a
        /// best-score block and the buttons.
        /// </summary>
        IEnumerator EndlessRun()
        {
            var sb = result.scoreBreakdown;
            var title = UIFactory.Text("Title", panel, "RUN OVER", 64, TextAnchor.MiddleLeft, UIFactory.AlienCyan);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0, 1), new Vector2(80, -40), new Vector2(900, 80), new Vector2(0, 1));
            UIFactory.Place(UIFactory.Text("Sub", panel, "Infinite Mode  -  the police finally got the whole crew", 28, TextAnchor.MiddleLeft, new Color(0.8f, 0.85f, 1f)).rectTransform,
                new Vector2(0, 1), new Vector2(84, -120), new Vector2(1100, 40), new Vector2(0, 1));
            // Starts 10 units lower than the other sequences, at -230.
            float y = -230, step = 66;
            yield return new WaitForSecondsRealtime(0.4f);
            // Time survived is written at once with a single tick sound, not counted up.
            Line("Time survived", y); Value(y).text = PauseMenu.FormatTime(result.timeSeconds); AudioManager.PlayUI("score_tick", 0.5f); y -= step;
            var ed = AlienGame.Missions.Endless.EndlessDirector.Instance;
            // The floor row is added only when an EndlessDirector exists. Without one, y is not
            // advanced and later rows move up a slot.
            if (ed) { Line("Floor reached", y); Value(y, 32, UIFactory.AlienCyan).text = ed.Floor.ToString(); y -= step; }
            yield return new WaitForSecondsRealtime(0.25f);
            // In this mode, bonusDone is shown as puzzles solved, bonusTotal as things abducted,
            // and timesSpotted as officers taken down.
            Line($"Puzzles solved ({result.bonusDone})", y); yield return CountTo(Value(y), sb.objectivePoints); y -= step;
            Line($"Things abducted ({result.bonusTotal})", y); yield return CountTo(Value(y), sb.specimenPoints); y -= step;
            Line("Officers taken down", y); Value(y, 32, Color.white).text = result.timesSpotted.ToString(); y -= step;
            var sep = UIFactory.Image("Sep", panel, new Color(1, 1, 1, 0.3f));
            UIFactory.Place(sep.rectTransform, new Vector2(0, 1), new Vector2(90, y + 24), new Vector2(930, 3), new Vector2(0, 0.5f));
            y -= 20;
            Line("TOTAL SCORE", y, 42).fontStyle = FontStyle.Bold;
            var tv = Value(y, 46, Color.white); tv.fontStyle = FontStyle.Bold;
            yield return CountTo(tv, sb.total); y -= step + 10;
            Line("Xeno Credits earned", y, 32, UIFactory.Warning);
            yield return CountTo(Value(y, 34, UIFactory.Warning), result.creditsEarned, " ¢");
            // With no GameManager, rec is null and the best floor is 0.
            var rec = GameManager.Instance ? GameManager.Instance.Save.GetRecord(result.missionId, false) : null;
            int bestFloor = GameManager.Instance ? GameManager.Instance.Save.endlessBestFloor : 0;
            // A new best shows "NEW BEST!". Otherwise it shows the saved best, or the current
            // total when there is no record. For example, no record and a total of 8200 gives
            // "BEST: 8,200". The floor line is added only when the best floor is above 1.
            string bestLine = (result.newBest ? "NEW BEST!" : $"BEST: {(rec != null ? rec.bestScore : sb.total):N0}")
                + (bestFloor > 1 ? $"\n<size=26>BEST FLOOR: {bestFloor}</size>" : "");
            var best = UIFactory.Text("Best", panel, bestLine, 40, TextAnchor.MiddleCenter, result.newBest ? UIFactory.Warning : new Color(1, 1, 1, 0.75f));
            best.fontStyle = FontStyle.Bold;
            UIFactory.Place(best.rectTransform, new Vector2(1, 1), new Vector2(-220, -340), new Vector2(400, 100), Vector2.zero);
            AudioManager.PlayUI("rank_stamp", 0.9f);
            Buttons(true);
        }

        /// <summary>
        /// Maps S, A, B and C to distinct colors. Any other string, including null, falls to the
        /// discard arm and gets grey.
        /// </summary>
        static Color RankColor(string r) => r switch { "S" => new Color(1f, 0.85f, 0.2f), "A" => new Color(0.4f, 1f, 0.5f), "B" => new Color(0.4f, 0.8f, 1f), "C" => new Color(0.9f, 0.7f, 1f), _ => new Color(0.8f, 0.8f, 0.8f) };

        /// <summary>
        /// Failure screen. It shows title, reason and a random tip centered on the panel, with no
        /// score rows. After half a real second it shows buttons with success set to false.
        /// </summary>
        IEnumerator Failure()
        {
            var title = UIFactory.Text("Title", panel, "MISSION FAILED", 72, TextAnchor.MiddleCenter, UIFactory.Danger);
            title.fontStyle = FontStyle.Bold;
            UIFactory.Place(title.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 220), new Vector2(1000, 100));
            UIFactory.Place(UIFactory.Text("Reason", panel, result.failReason, 34, TextAnchor.MiddleCenter, Color.white).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0, 80), new Vector2(1000, 120));
            UIFactory.Place(UIFactory.Text("Tip", panel, RandomTip(), 26, TextAnchor.MiddleCenter, new Color(0.7f, 1f, 0.8f)).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0, -60), new Vector2(1000, 120));
            yield return new WaitForSecondsRealtime(0.5f);
            Buttons(false);
        }

        /// <summary>
        /// A new array is built on each call.
        /// </summary>
        static string RandomTip()
        {
            string[] tips = {
                "TIP: Stun a human before they reach the phone and the police never get called.",
                "TIP: Hypnotize the caller and wipe their memory to cancel the police!",
                "TIP: Throw props with the tractor beam (right-click) to lure humans away.",
                "TIP: Sneak (Ctrl / B) and stay out of the light. Watch the eye icon by your energy bar.",
                "TIP: The dog's barking tells the humans where you are. Deal with the dog first."
            };
            // The int overload of Random.Range excludes its maximum, so indices 0 through 4 can be
            // picked.
            return tips[Random.Range(0, tips.Length)];
        }

        /// <summary>
        /// The deadline is read through a delegate on every frame, so a deadline moved later
        /// extends the wait. The label resets once real time passes it. The Unity null check skips
        /// the reset if the button was destroyed.
        /// </summary>
        static IEnumerator Disarm(Button b, System.Func<float> armedUntil)
        {
            while (Time.unscaledTime < armedUntil()) yield return null;
            if (b) b.GetComponentInChildren<Text>().text = "LEAVE GAME";
        }

        /// <summary>
        /// Clients only get a waiting message and a two-press leave button, then return early. The
        /// host gets Continue and Retry, and their handlers take the whole group on.
        /// </summary>
        void Buttons(bool success)
        {
            if (!AlienGame.Net.Net.IsServer)
            {
                UIFactory.Place(UIFactory.Text("Waiting", panel, "Waiting for the host to continue...\n<size=22>You'll all head back to the mothership together.</size>", 30, TextAnchor.MiddleCenter,
                    UIFactory.Warning).rectTransform, new Vector2(0.5f, 0), new Vector2(-150, 88), new Vector2(760, 80));
                Button leave = null;
                // Starting at -1 means the first press always arms, because unscaled time is never
                // negative.
                float armedUntil = -1f;
                leave = UIFactory.Button("Leave", panel, "LEAVE GAME", () =>
                {
                    // A press outside the window arms a 3-second window, relabels the button and
                    // starts a Disarm coroutine. A press inside the window leaves. Example: press
                    // at 10.0 arms until 13.0. A press at 12.0 pops focus and goes to the title. A
                    // press at 14.0 arms again.
                    if (Time.unscaledTime > armedUntil)
                    {
                        armedUntil = Time.unscaledTime + 3f;
                        leave.GetComponentInChildren<Text>().text = "PRESS AGAIN TO LEAVE";
                        StartCoroutine(Disarm(leave, () => armedUntil));
                        return;
                    }
                    InputFocus.Pop(this); GameManager.Instance.LeaveToTitle();
                }, new Color(0.45f, 0.2f, 0.25f, 0.9f), 26);
                UIFactory.Place(leave.GetComponent<RectTransform>(), new Vector2(0.5f, 0), new Vector2(380, 50), new Vector2(300, 76), new Vector2(0.5f, 0));
                // Clears the selection, so the leave button is not the default focus for keyboard
                // or gamepad.
                UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject(null);
                return;
            }
            // Only a successful run of mission "m10_summit" turns Continue into the finale scene
            // load.
            bool finale = success && info != null && info.id == "m10_summit";
            var cont = UIFactory.Button("Continue", panel, finale ? "CLAIM EARTH" : "RETURN TO MOTHERSHIP", () =>
            {
                InputFocus.Pop(this);
                if (finale)
                    GameManager.Instance.LoadScene("Finale", new Color(0.4f, 1f, 0.5f), 1.2f);
                else GameManager.Instance.ReturnToHub();
            }, new Color(0.2f, 0.7f, 0.35f, 0.95f), 30);
            UIFactory.Place(cont.GetComponent<RectTransform>(), new Vector2(0.5f, 0), new Vector2(200, 50), new Vector2(460, 76), new Vector2(0.5f, 0));

            // Pops focus, then calls Retry only when a MissionController instance exists.
            var retry = UIFactory.Button("Retry", panel, success ? "PLAY AGAIN" : "RETRY MISSION", () => { InputFocus.Pop(this); if (MissionController.Instance) MissionController.Instance.Retry(); }, new Color(0.2f, 0.3f, 0.55f, 0.95f), 30);
            UIFactory.Place(retry.GetComponent<RectTransform>(), new Vector2(0.5f, 0), new Vector2(-280, 50), new Vector2(400, 76), new Vector2(0.5f, 0));

            // Preselects Continue after a success and Retry after a failure, for keyboard and
            // gamepad navigation.
            UnityEngine.EventSystems.EventSystem.current?.SetSelectedGameObject((success ? cont : retry).gameObject);
        }
    }
}
