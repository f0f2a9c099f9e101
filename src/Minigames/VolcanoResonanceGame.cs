/*
 * Runs a modular puzzle in which striking crystal p adds one, mod Steps, to each of crystals p-1,
 * p and p+1 that exist. NewPuzzle starts from the target levels and applies a few random strikes,
 * records them in scramble and copies the result to start. That keeps the puzzle solvable and lets
 * ResetBoard restore the start. Press, ResetBoard and SolveForTest change level and then call
 * Refresh, which redraws fills, glows, note labels and the counter from level and target. The done
 * flag, set on a win, stops further strikes and resets.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    /// <summary>Strike a crystal: it and its neighbours rise one step (wrapping). Reach the target ladder.</summary>
    public class VolcanoResonanceGame : PuzzleGame
    {
        public override string Title => "CRYSTAL RESONANCE";
        public override string Instructions =>
            "Strike a crystal to raise its pitch <b>and its neighbours'</b> (the top note wraps to the bottom). " +
            "Tune every crystal to its <color=#FF8CFF>dashed mark</color>.";

        protected override Color AccentColor => new Color(1f, 0.45f, 1f);
        protected override Vector2 PanelSize => new Vector2(1060f, 860f);

        /// <summary>
        /// Pitch levels run 0..4, one per entry of NoteNames.
        /// </summary>
        public const int Steps = 5;
        int count;
        /// <summary>
        /// level is the live state, target the goal, and start the scrambled state that ResetBoard
        /// restores.
        /// </summary>
        int[] level, target, start;
        Button[] crystals;
        Image[] fills, marks, glows;
        Text[] notes;
        RectTransform board;
        Button resetButton;
        Text info;
        int strikes;
        bool done;
        AudioSource voice;
        /// <summary>
        /// Holds the positions of the generating strikes, which SolveForTest replays.
        /// </summary>
        readonly List<int> scramble = new List<int>();
        static readonly string[] NoteNames = { "DO", "RE", "MI", "SOL", "LA" };

        const float ColW = 120f;
        const float ColH = 380f;

        protected override void Build()
        {
            board = UIFactory.Place(UIFactory.Image("Board", panel,
                new Color(0.08f, 0.03f, 0.1f), UIFactory.RoundSprite, true).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0f, 20f), new Vector2(900f, 520f));
            UIFactory.Place(UIFactory.Text("Field", board, "~ ~ ~  CONTAINMENT FIELD  ~ ~ ~", 22,
                TextAnchor.MiddleCenter, new Color(1f, 0.55f, 1f, 0.7f)).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0f, -28f), new Vector2(860f, 36f));

            info = UIFactory.Text("Info", panel, "", 24, TextAnchor.MiddleLeft, new Color(1f, 1f, 1f, 0.75f));
            UIFactory.Place(info.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-200f, -290f), new Vector2(460f, 40f));
            resetButton = Btn("Reset", panel, new Vector2(260f, -290f), new Vector2(200f, 56f),
                new Color(0.4f, 0.2f, 0.42f), "RESET", ResetBoard, 24);
            // This source plays the chimes; spatialBlend 0 makes it fully 2D.
            voice = gameObject.AddComponent<AudioSource>();
            voice.spatialBlend = 0f;
            voice.ignoreListenerPause = true;           // chimes still ring while the audio listener is paused
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            if (!board) return;
            count = difficulty >= 2 ? 6 : 5;
            // Each strike button sits in its column rect, so destroying the button's parent
            // removes the whole column; destroyed buttons are skipped.
            if (crystals != null)
                foreach (var b in crystals)
                    if (b) Destroy(b.transform.parent.gameObject);

            level = new int[count]; target = new int[count]; start = new int[count];
            for (int i = 0; i < count; i++) target[i] = Random.Range(0, Steps);
            System.Array.Copy(target, level, count);
            scramble.Clear();
            // Integer Range excludes the upper bound: 2 or 3 strikes normally, 5 or 6 at
            // difficulty 2 and above.
            int strikesN = difficulty >= 2 ? Random.Range(5, 7) : Random.Range(2, 4);
            for (int i = 0; i < strikesN; i++) { int p = Random.Range(0, count); scramble.Add(p); Apply(p); }
            // Strikes can cancel out modulo Steps; if the board is still solved, generation starts
            // over.
            if (Solved()) { NewPuzzle(); return; }
            System.Array.Copy(level, start, count);

            crystals = new Button[count]; fills = new Image[count]; marks = new Image[count];
            glows = new Image[count]; notes = new Text[count];
            // With 5 crystals, totalW = 5*120 + 4*22 = 688, so the columns centre at -284, -142,
            // 0, 142 and 284.
            float totalW = count * ColW + (count - 1) * 22f;
            var gridCells = new Selectable[count, 2];
            for (int c = 0; c < count; c++)
            {
                // This copy lets each strike lambda capture its own column index.
                int cc = c;
                float x = -totalW / 2f + ColW / 2f + c * (ColW + 22f);
                var col = UIFactory.Place(UIFactory.Rect("Crystal" + c, board),
                    new Vector2(0.5f, 0.5f), new Vector2(x, -20f), new Vector2(ColW, ColH + 40f));
                var tube = UIFactory.Image("Slot", col, new Color(0.15f, 0.07f, 0.17f), UIFactory.RoundSprite, true);
                UIFactory.Place(tube.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 0f), new Vector2(102f, ColH));
                for (int s = 0; s < Steps; s++)
                    UIFactory.Place(UIFactory.Image("Step", tube.transform, new Color(1f, 1f, 1f, 0.08f),
                        null, false).rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, StepY(s)), new Vector2(90f, 3f));
                glows[c] = UIFactory.Image("Glow", tube.transform, new Color(1f, 0.4f, 1f, 0f), UIFactory.RoundSprite, true);
                UIFactory.Stretch(glows[c].rectTransform, -6f);
                glows[c].transform.SetAsFirstSibling();
                fills[c] = UIFactory.Image("Fill", tube.transform, Color.white, UIFactory.RoundSprite, true);
                var fr = fills[c].rectTransform;
                fr.anchorMin = new Vector2(0.5f, 0f); fr.anchorMax = new Vector2(0.5f, 0f); fr.pivot = new Vector2(0.5f, 0f);
                marks[c] = UIFactory.Image("Mark", tube.transform, new Color(1f, 0.55f, 1f), null, false);
                UIFactory.Place(marks[c].rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, StepY(target[c])), new Vector2(112f, 6f));
                for (int d = 0; d < 4; d++)          // dashed target marker
                    UIFactory.Place(UIFactory.Image("Dash", marks[c].transform, new Color(0.08f, 0.03f, 0.1f),
                        null, false).rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-34f + d * 23f, 0f), new Vector2(7f, 8f));
                notes[c] = UIFactory.Text("Note", col, "", 22, TextAnchor.MiddleCenter, Color.white);
                UIFactory.Place(notes[c].rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -6f), new Vector2(ColW, 30f));
                crystals[c] = Btn("Strike" + c, col, new Vector2(0f, -ColH / 2f - 4f), new Vector2(110f, 44f),
                    new Color(0.45f, 0.18f, 0.5f), "STRIKE", () => Press(cc), 20);
                gridCells[c, 0] = crystals[c];
            }
            // Only the last column has a second-row cell, holding the reset button; the other
            // second-row cells stay null.
            gridCells[count - 1, 1] = resetButton;
            GridNav(gridCells);
            // Reset's navigation is then replaced explicitly, so up goes to the last crystal and
            // left to the first.
            resetButton.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = crystals[count - 1], selectOnLeft = crystals[0]
            };

            strikes = 0; done = false;
            Refresh();
            Select(crystals[0]);
        }

        /// <summary>
        /// Spaces the five levels evenly up the tube: 34, 111.5, 189, 266.5, 344.
        /// </summary>
        static float StepY(int s) => 34f + s * ((ColH - 70f) / (Steps - 1));

        void Apply(int p)
        {
            // Positions outside 0..count-1 are skipped, so an end crystal raises only two
            // crystals. Only the pitch wraps, for example level 4 becomes 0.
            for (int i = p - 1; i <= p + 1; i++)
                if (i >= 0 && i < count) level[i] = (level[i] + 1) % Steps;
        }

        bool Solved()
        {
            for (int i = 0; i < count; i++) if (level[i] != target[i]) return false;
            return true;
        }

        void Press(int p)
        {
            if (done) return;
            Apply(p);
            strikes++;
            // The chime is chosen by the struck crystal's new level.
            if (voice) voice.PlayOneShot(Missions.Volcano.VolcanoSynth.Chime(level[p]), 0.55f);
            Refresh();
            if (Solved())
            {
                done = true;
                if (voice) voice.PlayOneShot(Missions.Volcano.VolcanoSynth.Chord(), 0.7f);
                Win("Perfect resonance! The containment field SHATTERS.");
            }
        }

        void ResetBoard()
        {
            if (done) return;
            System.Array.Copy(start, level, count);
            strikes = 0;
            Audio.AudioManager.PlayUI("ui_back", 0.4f);
            Refresh();
        }

        /// <summary>
        /// Hue runs from 0.55 at level 0 to 0.88 at level 4, so level 2 gets 0.715.
        /// </summary>
        static Color PitchColor(int l) => Color.HSVToRGB(Mathf.Lerp(0.55f, 0.88f, l / (float)(Steps - 1)), 0.75f, 1f);

        void Refresh()
        {
            int inTune = 0;
            for (int c = 0; c < count; c++)
            {
                // Skips columns whose fill has been destroyed.
                if (!fills[c]) continue;
                // The fill's bottom sits at 12 and its height is fillH - 12, so its top lands 10
                // above the level's step line.
                float fillH = StepY(level[c]) + 10f;
                fills[c].rectTransform.anchoredPosition = new Vector2(0f, 12f);
                fills[c].rectTransform.sizeDelta = new Vector2(74f, fillH - 12f);
                fills[c].color = PitchColor(level[c]);
                bool ok = level[c] == target[c];
                if (ok) inTune++;
                glows[c].color = ok ? new Color(1f, 0.45f, 1f, 0.55f) : new Color(1f, 0.4f, 1f, 0f);
                notes[c].text = ok ? "<color=#7CFF8A>" + NoteNames[level[c]] + "</color>" : NoteNames[level[c]];
            }
            info.text = $"Strikes: {strikes}    In tune: {inTune}/{count}";
        }

        public override IEnumerator SolveForTest()
        {
            ResetBoard();
            yield return null;
            // Strikes only add modulo Steps, so their order doesn't matter. Hitting each recorded
            // position so that every strike totals Steps cancels the scramble and brings the board
            // back to target, and done may stop the replay early.
            foreach (int p in scramble)
                for (int k = 0; k < Steps - 1 && !done; k++)     // four more strikes wrap each scrambling strike back around
                { Press(p); yield return null; }
        }
    }
}
