/*
 * Runs a shell-game minigame in which a pod is shown under one cup, the cups are lowered and
 * swapped in random pairs, and the player picks the cup that hides it. Tick steps a phase machine
 * (Show, Lower, Shuffle, Pick, Reveal) and calls Layout each frame to position cups and pod from
 * the shared slotOf, lift and swap fields. Pick scores the choice and moves to Reveal, after which
 * Tick starts another round or ends the game. Reaching WinsNeeded correct picks wins; reaching
 * strikesAllowed misses loses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>
    /// POD SHUFFLE (academy quick-game, shell game). The alien pod disappears under a cup;
    /// the cups swap around it a few times; pick the right one. Two correct picks in a row
    /// to win. Same-round re-shuffles get faster between the first and second pick.
    /// </summary>
    public class QuickShellGame : PuzzleGame
    {
        public override string Title => "POD SHUFFLE";
        public override string Instructions => "Keep your eyes on the baby alien! Pick the cup it's hiding under - twice.";
        protected override Color AccentColor => new Color(0.75f, 0.55f, 1f);
        protected override Vector2 PanelSize => new Vector2(1000f, 760f);

        /// <summary>
        /// Indexed by cup identity, not screen position; slotOf gives each cup's current screen
        /// slot and lift its raised fraction from 0 (down) to 1 (fully up).
        /// </summary>
        private readonly List<Button> cups = new List<Button>();
        private readonly List<int> slotOf = new List<int>();      // logical slot per cup
        private readonly List<float> lift = new List<float>();
        private RectTransform pod;
        private RectTransform table;
        private Image[] pips;
        private Text roundText;
        private int cupCount;
        /// <summary>
        /// podCup is the cup identity hiding the pod; pickedCup is -1 until the player picks in the
        /// current round.
        /// </summary>
        private int podCup, pickedCup = -1;
        private int wins, strikes, strikesAllowed;
        private int swapsLeft, swapA, swapB;
        private float phaseTime, swapTime, swapDur;
        private Phase phase;
        private bool over;
        private const int WinsNeeded = 2;
        private static readonly Color CupColor = new Color(0.55f, 0.3f, 0.75f);

        private enum Phase { Show, Lower, Shuffle, Pick, Reveal }

        private const float BaseY = -70f;
        private const float LiftY = 120f;
        private const float Spacing = 210f;

        protected override void Build()
        {
            table = UIFactory.Place(UIFactory.Image("Table", panel, new Color(0.18f, 0.12f, 0.28f), UIFactory.RoundSprite, true).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0, -180), new Vector2(900, 40));
            roundText = UIFactory.Text("Round", panel, "", 26, TextAnchor.MiddleCenter, AccentColor);
            UIFactory.Place(roundText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, 230), new Vector2(600, 34));
            NewPuzzle();
        }

        /// <summary>
        /// Destroys the previous cups and pod before rebuilding, so this can be called again to
        /// restart. Difficulty 2 and above gives 4 cups and 2 allowed misses; lower levels give 3
        /// cups and 3 misses.
        /// </summary>
        protected override void NewPuzzle()
        {
            // Build has not run yet, so there is no table or panel content to attach to.
            if (!table) return;
            foreach (var b in cups) if (b) Destroy(b.gameObject);
            cups.Clear(); slotOf.Clear(); lift.Clear();
            if (pod) Destroy(pod.gameObject);

            cupCount = difficulty >= 2 ? 4 : 3;
            strikesAllowed = difficulty >= 2 ? 2 : 3;
            wins = 0; strikes = 0; over = false;

            // the pod, created before the cups so they cover it
            pod = QuickKit.Alien(panel, Vector2.zero, 110f,
                new QuickKit.AlienLook { body = new Color(0.45f, 1f, 0.5f), eyes = 2, antennae = true, smile = true, eyeScale = 1.1f });

            // cups
            for (int i = 0; i < cupCount; i++)
            {
                int idx = i;
                var b = Btn("Cup" + i, panel, Vector2.zero, new Vector2(170, 200), CupColor, "?", () => Pick(idx), 60);
                PuzzleGame.Label(b).color = new Color(1, 1, 1, 0.35f);
                var c = b.colors; c.disabledColor = Color.white; b.colors = c;
                UIFactory.Place(UIFactory.Image("Rim", b.transform, new Color(0.35f, 0.18f, 0.5f), UIFactory.RoundSprite, true).rectTransform,
                    new Vector2(0.5f, 0f), new Vector2(0, 8), new Vector2(190, 30), new Vector2(0.5f, 0.5f));
                // Each cup starts in the slot matching its index and raised, so the pod is visible
                // until the round lowers the cups.
                cups.Add(b); slotOf.Add(i); lift.Add(1f);
            }

            pips = QuickKit.Pips(panel, strikesAllowed, new Vector2(0, -258), pips);
            NewRound();
        }

        /// <summary>
        /// Slot positions carry over from the previous round; only the pod's cup, the swap count
        /// and the speed are chosen again. Both scale with wins: at difficulty 1 with one win, 8
        /// swaps of 0.38 s each; at difficulty 2 with one win, 11 swaps of 0.28 s each.
        /// </summary>
        private void NewRound()
        {
            podCup = UnityEngine.Random.Range(0, cupCount);
            pickedCup = -1;
            swapsLeft = difficulty >= 2 ? 9 + wins * 2 : 6 + wins * 2;   // extra swaps after showing
            swapDur = (difficulty >= 2 ? 0.32f : 0.42f) - wins * 0.04f;
            SetPhase(Phase.Show);
            // Only the pod's cup is raised during Show so the player sees where it starts.
            for (int i = 0; i < cupCount; i++) lift[i] = i == podCup ? 1f : 0f;
            roundText.text = $"FOUND: {wins} / {WinsNeeded}";
            statusText.text = "<color=#7CFF8A>Here it is... watch closely!</color>";
            Layout();
        }

        /// <summary>
        /// Resetting phaseTime is what the Tick thresholds measure from; cups are clickable only in
        /// Pick, so clicks during animation or Reveal are ignored.
        /// </summary>
        private void SetPhase(Phase p) { phase = p; phaseTime = 0f; foreach (var b in cups) b.interactable = p == Phase.Pick; }

        /// <summary>
        /// Centres the slots on x = 0: with 3 cups slots 0..2 map to -210, 0, 210; with 4 cups to
        /// -315, -105, 105, 315.
        /// </summary>
        private float SlotX(int slot) => (slot - (cupCount - 1) / 2f) * Spacing;

        protected override void Tick(float dt)
        {
            if (over) return;
            phaseTime += dt;
            switch (phase)
            {
                case Phase.Show:
                    // Show holds the raised cup for 1.2 s before lowering.
                    if (phaseTime > 1.2f) { SetPhase(Phase.Lower); AudioManager.PlayUI("impact_soft", 0.5f); }
                    break;
                case Phase.Lower:
                    // At 4 units per second a fully raised cup drops in 0.25 s, inside the 0.4 s
                    // Lower phase.
                    for (int i = 0; i < cupCount; i++) lift[i] = Mathf.MoveTowards(lift[i], 0f, dt * 4f);
                    if (phaseTime > 0.4f) { SetPhase(Phase.Shuffle); StartSwap(); }
                    break;
                case Phase.Shuffle:
                    swapTime += dt;
                    // When a swap's animation has run its full duration the two cups' slots are
                    // exchanged; Layout had already drawn them at each other's slot at t = 1, so
                    // there is no visible jump.
                    if (swapTime >= swapDur)
                    {
                        (slotOf[swapA], slotOf[swapB]) = (slotOf[swapB], slotOf[swapA]);
                        swapsLeft--;
                        if (swapsLeft > 0) StartSwap();
                        else { SetPhase(Phase.Pick); Relink(); statusText.text = "Where's the pod? Pick a cup!"; }
                    }
                    break;
                case Phase.Reveal:
                    // Raises both the picked cup and the pod's cup, so a miss also shows where the
                    // pod was.
                    for (int i = 0; i < cupCount; i++) lift[i] = Mathf.MoveTowards(lift[i],
                        i == pickedCup || i == podCup ? 1f : 0f, dt * 5f);
                    // After 1.3 s of Reveal the game either wins or starts a new round; on a final
                    // miss over is already true and Tick exits at its top.
                    if (phaseTime > 1.3f)
                    {
                        if (wins >= WinsNeeded) { over = true; Win("Pod rescued! The little one beams back to the ship."); return; }
                        NewRound();
                    }
                    break;
            }
            Layout();
        }

        /// <summary>
        /// Chooses two distinct random cups; the retry loop needs cupCount of at least 2 to end,
        /// which the 3 or 4 cups guarantee.
        /// </summary>
        private void StartSwap()
        {
            swapTime = 0f;
            swapA = UnityEngine.Random.Range(0, cupCount);
            do { swapB = UnityEngine.Random.Range(0, cupCount); } while (swapB == swapA);
            AudioManager.PlayUI("ui_move", 0.35f);
        }

        private void Layout()
        {
            for (int i = 0; i < cupCount; i++)
            {
                float x = SlotX(slotOf[i]);
                float y = BaseY;
                // swap animation: the two cups sweep along arcs (one over, one under)
                if (phase == Phase.Shuffle)
                {
                    // Only the swapping pair animates; every other cup sits at its slot's x.
                    if (i == swapA || i == swapB)
                    {
                        int other = i == swapA ? swapB : swapA;
                        float t = Mathf.SmoothStep(0f, 1f, swapTime / swapDur);
                        x = Mathf.Lerp(SlotX(slotOf[i]), SlotX(slotOf[other]), t);
                        // Opposite arc heights (45 up for swapA, 30 down for swapB) keep the two
                        // cups from overlapping at mid-swap, where sin peaks at t = 0.5.
                        y += Mathf.Sin(t * Mathf.PI) * (i == swapA ? 45f : -30f);
                    }
                }
                // Lift is added after the arc so a raised cup sits up to 120 above BaseY.
                y += lift[i] * LiftY;
                ((RectTransform)cups[i].transform).anchoredPosition = new Vector2(x, y);
                // pod follows the cup hiding it
                if (i == podCup) pod.anchoredPosition = new Vector2(x, -110f);
            }
            // keep the pod and table behind the cups
            pod.SetSiblingIndex(table.GetSiblingIndex() + 1);
        }

        /// <summary>
        /// Sorting cup identities by slot makes controller navigation follow left-to-right screen
        /// order rather than creation order.
        /// </summary>
        private void Relink()
        {
            // order the cup nav buttons by their current screen slot
            var order = new List<int>();
            for (int i = 0; i < cupCount; i++) order.Add(i);
            order.Sort((a, b) => slotOf[a].CompareTo(slotOf[b]));
            var grid = new Selectable[cupCount, 1];
            for (int i = 0; i < cupCount; i++) grid[i, 0] = cups[order[i]];
            GridNav(grid);
            // Selects the middle cup: index 1 of 3, or index 2 of 4, the one right of centre.
            Select(cups[order[cupCount / 2]]);
        }

        private void Pick(int cup)
        {
            // Guards against clicks outside Pick and after the game has ended.
            if (phase != Phase.Pick || over) return;
            pickedCup = cup;
            // Entering Reveal disables every cup, so one round takes only one pick.
            SetPhase(Phase.Reveal);
            if (cup == podCup)
            {
                wins++;
                AudioManager.PlayUI("zap", 0.5f);
                Rumble.Pulse(0.2f, 0.4f, 0.1f);
                roundText.text = $"FOUND: {wins} / {WinsNeeded}";
                statusText.text = wins >= WinsNeeded ? "<color=#7CFF8A>Got it!</color>" : "<color=#7CFF8A>Got it! Again, faster...</color>";
            }
            else
            {
                strikes++;
                QuickKit.SetPips(pips, strikes);
                AudioManager.PlayUI("ui_deny", 0.6f);
                Rumble.Pulse(0.6f, 0.2f, 0.2f);
                if (strikes >= strikesAllowed)
                {
                    over = true;
                    statusText.text = "<color=#FF6666>Empty! The pod got carted off to Area 51.</color>";
                    Finish(false, false);
                }
                else statusText.text = "<color=#FFAA44>Empty! It was over there. Reshuffling...</color>";
            }
        }

        /// <summary>
        /// Test helper that picks the pod's cup whenever Pick is reached, stopping when the game
        /// ends or after 60 s of unscaled time.
        /// </summary>
        public override IEnumerator SolveForTest()
        {
            float w = 0f;
            while (!over && w < 60f)
            {
                if (phase == Phase.Pick) Pick(podCup);
                w += Time.unscaledDeltaTime;   // not timeScale-based: the rounds time themselves off dt
                yield return null;
            }
        }
    }
}
