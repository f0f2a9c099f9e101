/*
 * A change-ringing puzzle. The player marks neighbouring pairs in the current row of bells, then
 * rings, which applies every marked swap at once. The goal is to reach a shuffled target row
 * before the allowed rings run out. NewPuzzle picks a target whose shortest solution falls in a
 * range set by difficulty, using a breadth-first search over all non-touching swap sets, and
 * rebuilds the bell and swap-button UI. Toggle edits the shared marks array, Ring applies it to
 * row, Refresh redraws everything from row, target and marks, and Tick swings the bells after each
 * ring.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using AlienGame.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// Tower bell room puzzle: change-ringing.
    /// </summary>
    public class TowerBellsGame : PuzzleGame
    {
        /// <summary>
        /// Indexed by bell number, not by slot. Six entries cover the largest row, which has six
        /// bells.
        /// </summary>
        public static readonly Color[] BellColors =
        {
            new(1f,0.85f,0.35f), new(0.45f,0.85f,1f), new(1f,0.45f,0.5f),
            new(0.55f,1f,0.55f), new(0.8f,0.55f,1f), new(1f,0.6f,0.25f)
        };
        /// <summary>
        /// Slot i of the target row is captioned with entry i; the index is clamped so any extra
        /// slots reuse the last word.
        /// </summary>
        static readonly string[] Words = { "TAKE", "ME", "TO", "YOUR", "LAWN", "!!" };

        public override string Title => "CHANGE RINGING";
        public override string Instructions => "Mark neighbouring bells to <b>swap</b>, then <color=#FFD27A>RING</color> the change. Several separate pairs may swap at once. Ring the <color=#7CFF8A>alien row</color>!";
        protected override Color AccentColor => new(1f, 0.82f, 0.45f);
        protected override Vector2 PanelSize => new(1100, 860);

        int bells = 6;
        int slack = 2;
        int[] row, target;
        bool[] marks;            // marks[i]: bells i and i+1 change
        /// <summary>
        /// changesLeft counts the rings remaining; best is the shortest solution length of the
        /// current puzzle, measured from the starting row.
        /// </summary>
        int changesLeft, best;
        Image[] slotBells;
        Text[] slotNums;
        Image[] targetBells;
        Button[] swapBtns;
        Button ringBtn;
        RectTransform rowRoot, targetRoot;
        Text changesText;
        float ringAnim;

        /// <summary>
        /// Centres the slots on zero, 150 units apart: with 5 bells, (i - 2) * 150 gives -300..300;
        /// with 6, (i - 2.5) * 150 gives -375..375.
        /// </summary>
        float X(int i) => (i - (bells - 1) / 2f) * 150f;

        protected override void Build()
        {
            UIFactory.Place(UIFactory.Text("TargetLabel", panel, "THE ALIEN ROW", 24, TextAnchor.MiddleCenter, new Color(0.5f, 1f, 0.55f)).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0, 250), new Vector2(600, 34));
            targetRoot = UIFactory.Place(UIFactory.Rect("Target", panel), new Vector2(0.5f, 0.5f), new Vector2(0, 195), new Vector2(1000, 80));

            UIFactory.Place(UIFactory.Text("RowLabel", panel, "NOW RINGING", 24, TextAnchor.MiddleCenter, new Color(1f, 0.85f, 0.55f)).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0, 120), new Vector2(600, 34));
            rowRoot = UIFactory.Place(UIFactory.Rect("Row", panel), new Vector2(0.5f, 0.5f), new Vector2(0, 30), new Vector2(1000, 140));
            changesText = UIFactory.Text("Changes", panel, "", 26, TextAnchor.MiddleCenter);
            UIFactory.Place(changesText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -205), new Vector2(700, 36));

            // The ring button is made once here and kept across puzzles, whereas NewPuzzle
            // destroys and recreates the swap buttons.
            ringBtn = Btn("Ring", panel, new Vector2(0, -275), new Vector2(260, 70), new Color(0.6f, 0.38f, 0.12f), "RING!", Ring, 32);
            UIFactory.Place(UIFactory.Text("Keys", panel, $"Select: {Core.InputHints.Label(Core.HintAction.Move)}    Toggle / ring: {Core.InputHints.Glyph(Core.HintAction.Confirm)}",
                20, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.55f)).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0, -330), new Vector2(700, 30));
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Does nothing until Build has created the row root, so Build must run first.
            if (!rowRoot) return;
            // Difficulty 0 or below uses 5 bells and anything higher uses 6; slack is 1 spare ring
            // at difficulty 2 and above, otherwise 4.
            bells = difficulty >= 2 ? 6 : difficulty <= 0 ? 5 : 6;
            slack = difficulty >= 2 ? 1 : 4;
            // Clears the previous puzzle's widgets before the arrays are rebuilt at their new
            // sizes.
            foreach (Transform t in rowRoot) Destroy(t.gameObject);
            foreach (Transform t in targetRoot) Destroy(t.gameObject);
            if (swapBtns != null) foreach (var b in swapBtns) if (b) Destroy(b.gameObject);

            // Build a target whose best solution length lies in the difficulty's range
            row = Enumerable.Range(0, bells).ToArray();
            // Fisher-Yates shuffles a copy of the identity row, then measures it by full search.
            // It accepts a shortest solution of 3 to 5 changes at difficulty 2 and up, or 2 to 4
            // below that. After 200 tries the last shuffle is kept whatever its length.
            for (int attempt = 0; ; attempt++)
            {
                target = (int[])row.Clone();
                for (int i = bells - 1; i > 0; i--) { int j = Random.Range(0, i + 1); (target[i], target[j]) = (target[j], target[i]); }
                best = Distance(row, target);
                bool ok = best >= (difficulty >= 2 ? 3 : 2) && best <= (difficulty >= 2 ? 5 : 4);
                if (ok || attempt >= 199) break;
            }
            // For example, best 3 with slack 4 gives 7 rings.
            changesLeft = best + slack;
            // One mark per gap between neighbours, so 5 bells have 4 gaps.
            marks = new bool[bells - 1];

            slotBells = new Image[bells]; slotNums = new Text[bells]; targetBells = new Image[bells];
            for (int i = 0; i < bells; i++)
            {
                // Each target slot shows the colour and 1-based number of the bell wanted in that
                // position.
                var tb = UIFactory.Image("T" + i, targetRoot, BellColors[target[i]], UIFactory.CircleSprite);
                UIFactory.Place(tb.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(X(i), 0), new Vector2(62, 62));
                var tn = UIFactory.Text("Num", tb.transform, (target[i] + 1).ToString(), 30, TextAnchor.MiddleCenter, new Color(0.1f, 0.08f, 0.05f));
                tn.fontStyle = FontStyle.Bold;
                UIFactory.Stretch(tn.rectTransform);
                UIFactory.Place(UIFactory.Text("Word", targetRoot, Words[Mathf.Min(i, Words.Length - 1)], 20, TextAnchor.MiddleCenter, new Color(0.5f, 1f, 0.55f)).rectTransform,
                    new Vector2(0.5f, 0.5f), new Vector2(X(i), -46), new Vector2(130, 26));
                targetBells[i] = tb;

                // The row starts as the identity, so each slot begins holding its own bell.
                var b = UIFactory.Image("Bell" + i, rowRoot, BellColors[row[i]], UIFactory.RoundSprite, true);
                UIFactory.Place(b.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(X(i), 0), new Vector2(96, 116));
                slotBells[i] = b;
                var n = UIFactory.Text("Num", b.transform, "", 46, TextAnchor.MiddleCenter, new Color(0.1f, 0.08f, 0.05f));
                n.fontStyle = FontStyle.Bold;
                UIFactory.Stretch(n.rectTransform);
                slotNums[i] = n;
            }
            swapBtns = new Button[bells - 1];
            // Column 0 holds the swap buttons. The ring button sits alone in column 1 at the
            // middle gap index, for example (6 - 1) / 2 = 2 with six bells.
            var nav = new Selectable[bells - 1, 2];
            for (int i = 0; i < bells - 1; i++)
            {
                // Copies the loop index so each lambda keeps its own gap; a C# for-loop variable
                // is shared by all closures.
                int k = i;
                swapBtns[i] = Btn("Swap" + i, panel, new Vector2((X(i) + X(i + 1)) / 2, -115), new Vector2(110, 64), new Color(0.22f, 0.24f, 0.3f), "<->", () => Toggle(k), 28);
                nav[i, 0] = swapBtns[i];
            }
            nav[(bells - 1) / 2, 1] = ringBtn;
            GridNav(nav);
            Select(swapBtns[0]);
            if (statusText) statusText.text = $"Best possible: {best} changes";
            Refresh();
        }

        // Swap-set maths: only NON-adjacent swaps can happen together, because a swap needs both bells free.
        static int[] Apply(int[] r, bool[] m)
        {
            // Works on a clone, so the input row is untouched. Marked gaps never touch, so the
            // swaps don't interfere: row 1 2 3 4 5 with gaps 0 and 2 marked becomes 2 1 4 3 5.
            var o = (int[])r.Clone();
            for (int i = 0; i < m.Length; i++) if (m[i]) { var t = o[i]; o[i] = o[i + 1]; o[i + 1] = t; }
            return o;
        }

        static List<bool[]> AllChanges(int n)
        {
            // All non-empty swap sets in which no two marked pairs touch.
            var list = new List<bool[]>();
            int m = n - 1;
            // Each bit of mask is one gap. mask & (mask >> 1) is non-zero exactly when two
            // neighbouring bits are set, so 5 (binary 101) is kept and 6 (binary 110) is skipped.
            // With 6 bells this leaves 12 of the 31 masks.
            for (int mask = 1; mask < (1 << m); mask++)
            {
                if ((mask & (mask >> 1)) != 0) continue;
                var a = new bool[m];
                for (int i = 0; i < m; i++) a[i] = (mask & (1 << i)) != 0;
                list.Add(a);
            }
            return list;
        }

        /// <summary>
        /// Encodes a row as characters '1' + bell, giving a string usable as a dictionary key.
        /// </summary>
        static string Key(int[] r) { var c = new char[r.Length]; for (int i = 0; i < r.Length; i++) c[i] = (char)('1' + r[i]); return new string(c); }

        /// <summary>
        /// Breadth-first search in which each swap set costs one ring, so the first time the goal
        /// is dequeued it was reached in the fewest changes. seen records, for each row key, the
        /// key it came from and the set used. The path is rebuilt by walking back to the start,
        /// whose predecessor is null, and inserting at the front. A row equal to the goal returns
        /// an empty path of length 0.
        /// </summary>
        static List<bool[]> Solve(int[] from, int[] to)
        {
            var changes = AllChanges(from.Length);
            string goal = Key(to);
            var seen = new Dictionary<string, (string prev, bool[] via)> { [Key(from)] = (null, null) };
            var q = new Queue<int[]>();
            q.Enqueue(from);
            while (q.Count > 0)
            {
                var cur = q.Dequeue();
                string ck = Key(cur);
                if (ck == goal)
                {
                    var path = new List<bool[]>();
                    while (seen[ck].prev != null) { path.Insert(0, seen[ck].via); ck = seen[ck].prev; }
                    return path;
                }
                foreach (var c in changes)
                {
                    var n = Apply(cur, c);
                    string nk = Key(n);
                    if (!seen.ContainsKey(nk)) { seen[nk] = (ck, c); q.Enqueue(n); }
                }
            }
            // Reached only if the search runs out of rows without meeting the goal.
            return null;
        }

        /// <summary>
        /// Returns the number of rings on the shortest path, or 99 when Solve finds none. Each call
        /// reruns the whole search.
        /// </summary>
        static int Distance(int[] a, int[] b) => Solve(a, b)?.Count ?? 99;

        /// <summary>
        /// Keeps the rule that no two marks touch: marking gap 2 clears gaps 1 and 3.
        /// </summary>
        void Toggle(int i)
        {
            if (marks[i]) marks[i] = false;   // remove a pair
            else
            {
                marks[i] = true;              // create a pair, evicting any touching neighbour
                if (i > 0) marks[i - 1] = false;
                if (i < marks.Length - 1) marks[i + 1] = false;
            }
            Audio.AudioManager.PlayUI("ui_tick", 0.5f);
            Refresh();
        }

        void Ring()
        {
            bool any = false;
            foreach (var m in marks) any |= m;
            // An empty swap set is refused and costs no ring.
            if (!any) { statusText.text = "<color=#FFAA44>Mark at least one pair of neighbours to swap first.</color>"; Audio.AudioManager.PlayUI("ui_deny", 0.5f); return; }
            row = Apply(row, marks);
            // Marks are cleared after every ring, so the next change starts from none.
            for (int i = 0; i < marks.Length; i++) marks[i] = false;
            changesLeft--;
            // fancy striking action
            ringAnim = 1f;
            Missions.Tower.TowerSynth.PlayRow(row, 0.55f);
            Core.Rumble.Pulse(0.25f, 0.30f, 0.12f);
            Refresh();
            // The target is checked before the out-of-rings test, so matching on the last ring
            // still wins.
            if (Key(row) == Key(target)) { Win("The bells peal out our greeting over London. Ding-dong-bleep!"); return; }
            if (changesLeft <= 0)
            {
                statusText.text = "<color=#FF6666>The ropes tangle - CLANG! Everyone heard that.</color>";
                Finish(false, false);
                return;
            }
            int d = Distance(row, target);
            // Comparing the new shortest distance with the rings left tells the player whether the
            // puzzle can still be solved.
            statusText.text = d <= changesLeft ? $"<color=#FFD27A>Ding! {d} change{(d == 1 ? "" : "s")} to go at best.</color>" : "<color=#FFAA44>Hmm... that can't be fixed in time now.</color>";
        }

        void Refresh()
        {
            for (int i = 0; i < bells; i++)
            {
                slotBells[i].color = BellColors[row[i]];
                slotNums[i].text = (row[i] + 1).ToString();
                bool ok = row[i] == target[i];
                // A mismatched slot is dimmed. Multiplying by 0.55 scales alpha as well, to 0.55,
                // and the added 0.45 alpha restores it to 1, so only the RGB darkens.
                targetBells[i].color = BellColors[target[i]] * (ok ? 1f : 0.55f) + (ok ? new Color(0, 0, 0, 0) : new Color(0, 0, 0, 0.45f));
            }
            for (int i = 0; i < swapBtns.Length; i++)
            {
                swapBtns[i].GetComponent<Image>().color = marks[i] ? new Color(0.95f, 0.7f, 0.2f) : new Color(0.22f, 0.24f, 0.3f);
                var t = Label(swapBtns[i]);
                if (t) { t.text = marks[i] ? "SWAP" : "<->"; t.color = marks[i] ? new Color(0.2f, 0.1f, 0) : Color.white; }
            }
            changesText.text = $"Changes left before the ringers give up: <b>{changesLeft}</b>";
        }

        protected override void Tick(float dt)
        {
            if (ringAnim <= 0f || slotBells == null) return;
            // ringAnim falls from 1 to 0 in 1 / 1.6 = 0.625 s.
            ringAnim = Mathf.Max(0f, ringAnim - dt * 1.6f);
            for (int i = 0; i < bells; i++)
            {
                // Each later bell lags by 0.08 in phase, giving a ripple. The 18° swing is scaled
                // by k, so it fades and reaches exactly 0 when k hits 0, leaving the bells
                // upright.
                float k = Mathf.Clamp01(ringAnim * 1.4f - i * 0.08f);
                slotBells[i].rectTransform.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(k * Mathf.PI * 2f) * 18f * k);
            }
        }

        public override System.Collections.IEnumerator SolveForTest()
        {
            var path = Solve(row, target);
            if (path == null) yield break;
            foreach (var set in path)
            {
                // Marks are clear after each ring and a solution set never has touching gaps, so
                // toggling its gaps on never evicts another gap of the same set.
                for (int i = 0; i < set.Length; i++) if (set[i] != marks[i]) { Toggle(i); yield return null; }
                Ring();
                yield return new WaitForSecondsRealtime(0.1f);
            }
        }
    }
}
