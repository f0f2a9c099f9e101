/*
 * Runs a card-matching puzzle and a brainwave timing mini-game, plus the interactable that opens
 * the timing game on a hypnotized human. In the matching game, each card press goes to Flip, which
 * records the first and second pick, counts matches and misses, and ends the round through Win or
 * Finish. A mismatch starts a short timer that Tick, driven each frame by the base class, runs
 * down before turning both cards face down again. Refresh repaints every card and the counter from
 * the shared symbol and revealed arrays. MemoryWipeTarget picks the timing game's difficulty from
 * the NPC's police-call state and applies the outcome to that NPC.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>Hack the base's radar: flip tiles, match pairs. Too many misses = busted.</summary>
    public class MemoryMatchGame : PuzzleGame
    {
        public override string Title => "RADAR JAMMER";
        public override string Instructions =>
            "Flip two blips at a time and find every matching pair to jam the radar. Mismatches cost a miss.";

        protected override Color AccentColor => new Color(0.35f, 1f, 0.75f);
        protected override Vector2 PanelSize => new Vector2(900f, 860f);

        /// <summary>
        /// A card's symbol index picks both its glyph and its colour by modulo, so these eight
        /// entries cover the largest board (8 pairs) without any repeats.
        /// </summary>
        static readonly string[] Glyphs = { "A", "#", "+", "%", "&", "@", "$", "X" };
        static readonly Color[] GlyphColor =
        {
            new Color(1f, 0.4f, 0.4f), new Color(0.4f, 0.7f, 1f), new Color(1f, 0.85f, 0.3f),
            new Color(0.75f, 0.45f, 1f), new Color(0.4f, 1f, 0.5f), new Color(1f, 0.6f, 0.2f),
            new Color(0.3f, 1f, 1f), new Color(1f, 0.5f, 0.85f)
        };

        static readonly Color BackColor = new Color(0.12f, 0.2f, 0.22f);
        static readonly Color FaceColor = new Color(0.05f, 0.08f, 0.1f);
        static readonly Color MatchedColor = new Color(0.15f, 0.45f, 0.22f);

        /// <summary>
        /// matched counts pairs found, and the round is lost once misses reaches missesAllowed.
        /// </summary>
        int cols, rows, pairs, misses, missesAllowed, matched;
        int[] symbol;
        bool[] revealed;
        /// <summary>
        /// Card indices of the current pick, -1 when empty; second is only non-negative while a
        /// mismatch is on show.
        /// </summary>
        int first = -1, second = -1;
        /// <summary>
        /// While this is above zero every Flip is ignored, so a third card can't be turned during
        /// the mismatch reveal.
        /// </summary>
        float mismatchTimer;

        RectTransform board;
        Text missText;
        readonly List<Button> cards = new List<Button>();

        protected override void Build()
        {
            board = UIFactory.Rect("Board", panel);
            UIFactory.Place(board, new Vector2(0.5f, 0.5f), new Vector2(0f, -20f), new Vector2(760f, 560f));
            missText = UIFactory.Text("Misses", panel, "", 24, TextAnchor.MiddleCenter, new Color(1f, 1f, 1f, 0.75f));
            UIFactory.Place(missText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 290f), new Vector2(500f, 34f));
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Returns until Build has created the board, so a call made before Build does nothing.
            if (board == null) return;
            // Buttons from the previous puzzle are destroyed so a restart doesn't stack a second
            // grid on the board.
            foreach (var c in cards) if (c) Destroy(c.gameObject);
            cards.Clear();

            cols = 4;
            // Worked sizes: difficulty below 2 gives a 4x3 board, 6 pairs and 6+4=10 misses
            // allowed; difficulty 2 or more gives 4x4, 8 pairs and 8+2=10 misses allowed.
            rows = difficulty >= 2 ? 4 : 3;
            pairs = cols * rows / 2;
            missesAllowed = pairs + (difficulty >= 2 ? 2 : 4);
            misses = 0; matched = 0; first = second = -1; mismatchTimer = 0f;

            int n = cols * rows;
            symbol = new int[n];
            revealed = new bool[n];
            // i/2 yields 0,0,1,1,2,2,…, so each symbol sits on exactly two cards before the
            // shuffle.
            for (int i = 0; i < n; i++) symbol[i] = i / 2;
            // Fisher-Yates shuffle
            for (int i = n - 1; i > 0; i--)
            {
                // Random.Range with int arguments excludes the upper bound, so j runs over 0..i
                // and a card may stay in place.
                int j = Random.Range(0, i + 1);
                (symbol[i], symbol[j]) = (symbol[j], symbol[i]);
            }

            var sels = new Selectable[cols, rows];
            float cellW = 170f, cellH = rows >= 4 ? 125f : 160f;
            for (int i = 0; i < n; i++)
            {
                // A for-loop variable is shared by every closure, so each card's lambda needs its
                // own copy of the index.
                int idx = i;
                int cx = i % cols, cy = i / cols;
                // Centres the grid on the board: on a 4x3 board card 0 (cx=0, cy=0) lands at
                // ((0-1.5)*186, (1-0)*174) = (-279, 174).
                var pos = new Vector2((cx - (cols - 1) / 2f) * (cellW + 16f), ((rows - 1) / 2f - cy) * (cellH + 14f));
                var card = Btn("Card" + i, board, pos, new Vector2(cellW, cellH), BackColor, "?", () => Flip(idx), 54);
                cards.Add(card);
                sels[cx, cy] = card;
            }
            // (cards live in a fixed grid; GridNav expects Selectable[x,y])
            GridNav(sels);
            Select(cards[0]);
            statusText.text = "";
            Refresh();
        }

        void Flip(int i)
        {
            // Ignores presses during the mismatch wait and on cards that are already face up.
            if (mismatchTimer > 0f || revealed[i] || i == first) return;
            revealed[i] = true;
            AlienGame.Audio.AudioManager.PlayUI("ui_tick", 0.5f);

            // With no card pending, this card becomes the first pick and the method waits for a
            // second press.
            if (first < 0) { first = i; Refresh(); return; }

            second = i;
            if (symbol[first] == symbol[second])
            {
                matched++;
                AlienGame.Audio.AudioManager.PlayUI("zap", 0.5f);
                // Clearing the pick makes Matched true for both cards, so Refresh paints them in
                // the matched colour.
                first = second = -1;
                Refresh();
                // Win returns before the status line, so the win message isn't overwritten.
                if (matched >= pairs) { Win("Radar jammed! The base is blind to UFOs."); return; }
                statusText.text = "<color=#7CFF8A>Frequency jammed!</color>";
            }
            else
            {
                misses++;
                AlienGame.Audio.AudioManager.PlayUI("ui_deny", 0.5f);
                AlienGame.Core.Rumble.Pulse(0.4f, 0.2f, 0.15f);
                // Both cards stay revealed for 0.8 s of unscaled time before Tick hides them.
                mismatchTimer = 0.8f;
                Refresh();
                // Checked after Refresh so the losing pair is still drawn face up when the game
                // ends.
                if (misses >= missesAllowed)
                {
                    statusText.text = "<color=#FF6666>Signal lost! The radar locked onto you.</color>";
                    Finish(false);
                    return;
                }
                statusText.text = "<color=#FFAA44>No match...</color>";
            }
        }

        protected override void Tick(float dt)
        {
            if (mismatchTimer <= 0f) return;
            mismatchTimer -= dt;
            // Hiding waits until the timer crosses zero, and only then are the two picked cards
            // turned back.
            if (mismatchTimer > 0f) return;
            revealed[first] = false;
            revealed[second] = false;
            first = second = -1;
            Refresh();
        }

        /// <summary>
        /// A card counts as matched when it is face up but is not part of the pick in progress.
        /// </summary>
        bool Matched(int i) => revealed[i] && i != first && i != second;

        void Refresh()
        {
            for (int i = 0; i < cards.Count; i++)
            {
                var label = Label(cards[i]);
                var img = cards[i].GetComponent<Image>();
                if (revealed[i])
                {
                    label.text = Glyphs[symbol[i] % Glyphs.Length];
                    label.color = GlyphColor[symbol[i] % GlyphColor.Length];
                    img.color = Matched(i) ? MatchedColor : FaceColor;
                }
                else
                {
                    label.text = "?";
                    label.color = new Color(1f, 1f, 1f, 0.5f);
                    img.color = BackColor;
                }
            }
            // With 10 misses allowed and 3 made, the line reads "Misses left: 7".
            missText.text = $"Pairs: {matched}/{pairs}    Misses left: {missesAllowed - misses}";
        }

        // QA: match every hidden pair while waiting out the mismatch reveal delay
        public override IEnumerator SolveForTest()
        {
            while (matched < pairs)
            {
                // A pending single flip makes Flip(a) mismatch against it; the next pass waits
                // here until Tick has hidden that pair.
                if (mismatchTimer > 0f) { yield return null; continue; }
                int a = -1, b = -1;
                // Scans for the lowest-index face-down card that has a face-down partner with the
                // same symbol.
                for (int i = 0; i < symbol.Length && a < 0; i++)
                    if (!revealed[i])
                        for (int j = i + 1; j < symbol.Length; j++)
                            if (!revealed[j] && symbol[j] == symbol[i]) { a = i; b = j; break; }
                // Stops when no face-down pair remains.
                if (a < 0) yield break;
                Flip(a);
                yield return null;
                // Flip(b) always completes the pair opened by Flip(a), unless the mismatch wait
                // has begun.
                Flip(b);
                yield return null;
            }
        }
    }

    /// <summary>Timing mini-game: press when the pulse is inside the zone to wipe a memory.</summary>
    public class MemoryWipeGame : TimingGame
    {
        public override string Title => "MEMORY WIPE";
        public override string Instructions =>
            "Sync with their brainwaves: press " + Core.InputHints.Glyph(Core.HintAction.Confirm) + " when the pulse is inside the pink zone.";

        protected override Color AccentColor => new Color(1f, 0.5f, 1f);

        protected override Color ZoneColor => new Color(1f, 0.45f, 0.95f, 0.85f);

        protected override string MeterLabel => "MEMORY";
        /// <summary>
        /// Shows the memory left as the progress falls: p = 0.25 displays "75%".
        /// </summary>
        protected override string MeterValue(float p) => $"{Mathf.RoundToInt((1f - p) * 100f)}%";
        protected override string HitSound => "tone_3";
        protected override string MissSound => "minigame_fail";

        public void Configure(int difficulty)
        {
            // Difficulty 1 or less gives a slower pulse (0.8) and wider zone (0.24); higher gives
            // 1.05 and 0.19, and the zone is re-placed with the new width.
            speed = difficulty <= 1 ? 0.8f : 1.05f;
            zoneWidth = difficulty <= 1 ? 0.24f : 0.19f;
            PlaceZone();
        }

        protected override float ZoneDrift => 0.18f;
        protected override string MissText => "<color=#FFAA44>They blinked... careful!</color>";
        protected override string FailText => "<color=#FF6666>They snapped out of it!</color>";
    }

    /// <summary>Interact with a hypnotized human to wipe their memory; wiping the police caller cancels the call.</summary>
    public class MemoryWipeTarget : MonoBehaviour, AlienGame.Player.IInteractable
    {
        AlienGame.AI.NPCBrain brain;
        void Awake() => brain = GetComponent<AlienGame.AI.NPCBrain>();

        public string GetPrompt(AlienGame.Player.PlayerInteractor who)
        {
            // No prompt appears unless this is a hypnotized human with an NPCBrain.
            if (!brain || !brain.IsHypnotized || brain.kind != AlienGame.AI.NPCKind.Human) return null;
            // The server reads the NPC's own flag, while other peers compare the caller id they
            // received with this NPC's network id.
            bool revealedCaller = AlienGame.Net.Net.IsServer
                ? brain.HasCalledPolice
                : AlienGame.AI.AlertManager.CallerIdRemote == AlienGame.Net.NetEntity.IdOf(brain);
            return revealedCaller ? $"Wipe {brain.displayName}'s Memory (cancels police!)" : $"Wipe {brain.displayName}'s Memory";
        }

        public bool CanInteract(AlienGame.Player.PlayerInteractor who) => MinigameBase.Active == null;

        public void Interact(AlienGame.Player.PlayerInteractor who)
        {
            AlienGame.Net.GameActions.ExtendHypnosis(brain, 60f); // keep them compliant while we fight
            // Only the server can see HasCalledPolice here, so on other peers the game is always
            // configured at difficulty 1.
            bool risky = AlienGame.Net.Net.IsServer && brain.HasCalledPolice;
            // Launch returns null when another mini-game is open, and the null-conditional then
            // skips Configure.
            MinigameBase.Launch<MemoryWipeGame>(o =>
            {
                // Success wipes the memory, Fail passes -999 to ExtendHypnosis, and Abort passes
                // 0.
                if (o == MinigameOutcome.Success)
                {
                    PlayerHUD.Instance?.ShowToast($"{brain.displayName}'s memory wiped!");
                    AlienGame.Net.GameActions.WipeMemory(brain);
                }
                else if (o == MinigameOutcome.Fail)
                    AlienGame.Net.GameActions.ExtendHypnosis(brain, -999f); // snapped out of it
                else
                    AlienGame.Net.GameActions.ExtendHypnosis(brain, 0f);
            })?.Configure(risky ? 2 : 1);
        }
    }
}
