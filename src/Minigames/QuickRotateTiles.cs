/*
 * Runs a tile-rotation puzzle. NewPuzzle scrambles an n by n grid of quarter-turn counts in rot
 * and builds one masked button per cell, each showing its slice of the same painted picture inside
 * a rotating child. Turn advances a cell's count and wins once every count is zero, while Tick
 * eases the drawn angle in shown toward rot, keeping puzzle state apart from animation. Refresh
 * reports turns taken and tiles still twisted.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using AlienGame.Minigames;
using AlienGame.UI;
using AlienGame.Audio;

namespace AlienGame.Minigames
{
    /// <summary>Selfie-Restore - turn every twisted tile until the picture is upright again.</summary>
    public class QuickRotateTiles : PuzzleGame
    {
        /// <summary>
        /// Side length of the whole picture; the 564-unit frame leaves a 12-unit border around it.
        /// </summary>
        const float BoardSize = 540f;
        /// <summary>
        /// rot holds each tile's logical quarter turns from 0 to 3, with 0 upright; shown holds the
        /// angle in degrees currently drawn, which trails rot while a tile spins.
        /// </summary>
        int n; int[,] rot; float[,] shown; Button[,] tiles; RectTransform[,] spinners; RectTransform board;
        Text movesText;
        int moves; bool over;

        public override string Title { get { return "SELFIE RESTORE"; } }
        public override string Instructions { get { return "The ship's selfie got scrambled! Press a tile to turn it until the picture is the right way up."; } }
        protected override Color AccentColor { get { return new Color(0.5f, 0.9f, 1f); } }
        protected override Vector2 PanelSize { get { return new Vector2(900, 900); } }

        protected override void Build()
        {
            board = UIFactory.Place(UIFactory.Image("Frame", panel, new Color(0.35f, 0.3f, 0.2f), UIFactory.RoundSprite).rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -10), new Vector2(396 + 168, 396 + 168));
            movesText = UIFactory.Text("Moves", panel, "", 24, TextAnchor.MiddleCenter, new Color(1, 1, 1, 0.7f));
            UIFactory.Place(movesText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -312), new Vector2(400, 30));
            NewPuzzle();
        }
        protected override void NewPuzzle()
        {
            if (!board) return;
            // Only the tile buttons are destroyed; the frame and move counter made once in Build
            // are reused.
            if (tiles != null) foreach (var b in tiles) if (b) UnityEngine.Object.Destroy(b.gameObject);
            n = difficulty >= 2 ? 4 : 3;
            over = false; moves = 0;
            rot = new int[n, n]; shown = new float[n, n];
            tiles = new Button[n, n]; spinners = new RectTransform[n, n];
            // Scramble - guarantee at least two thirds of the tiles are twisted
            int twisted = 0;
            // Rerolls the whole grid until enough tiles are twisted; with integer division the
            // threshold is 6 of 9 for n = 3 and 10 of 16 for n = 4. twisted starts at 0, so at
            // least one roll always happens.
            while (twisted < n * n * 2 / 3)
            {
                twisted = 0;
                for (int x = 0; x < n; x++) for (int y = 0; y < n; y++) { rot[x, y] = UnityEngine.Random.Range(0, 4); if (rot[x, y] != 0) twisted++; }
            }
            float sz = BoardSize / n;
            var sels = new Selectable[n, n];
            for (int x = 0; x < n; x++) for (int y = 0; y < n; y++)
            {
                // Copies of the loop counters give each click handler its own cell.
                int xx = x, yy = y;
                Vector2 p = new Vector2((x - (n - 1) / 2f) * sz, ((n - 1) / 2f - y) * sz);
                var b = Btn("Tile" + x + "_" + y, board, p, new Vector2(sz - 4, sz - 4), new Color(0.08f, 0.1f, 0.25f), "", () => Turn(xx, yy), 26);
                // The mask clips the full-size picture to the tile's own square.
                b.gameObject.AddComponent<RectMask2D>();
                var spin = UIFactory.Rect("Spin", b.transform);
                UIFactory.Place(spin, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(sz - 4, sz - 4));
                // Picture piece at full board size, offset so each tile shows its own part of the image.
                var pic = UIFactory.Rect("Picture", spin);
                // Shifting the picture by the negated tile position lines it up with the board, so
                // each tile shows the part under it; for n = 3, tile (0,0) sits at (-180, 180) and
                // its picture moves by (180, -180).
                UIFactory.Place(pic, new Vector2(0.5f, 0.5f), -p, new Vector2(BoardSize, BoardSize));
                Paint(pic);
                // Starting shown at the target angle makes tiles appear already turned, with no
                // spin on load.
                shown[x, y] = rot[x, y] * 90f;
                // The negated angle makes each added turn rotate clockwise on screen.
                spin.localRotation = Quaternion.Euler(0, 0, -shown[x, y]);
                tiles[x, y] = b; spinners[x, y] = spin;
                sels[x, y] = b;
            }
            PuzzleGame.GridNav(sels);
            PuzzleGame.Select(tiles[0, 0]);
            statusText.text = "";
            Refresh();
        }

        static void Paint(RectTransform pic)
        {
            // A tiny family-album scene: sky, planet, stars and a smiling alien.
            float s = BoardSize;
            // Positions and sizes are fractions of the picture size, measured from its centre.
            UIFactory.Stretch(UIFactory.Image("Sky", pic, new Color(0.10f, 0.12f, 0.30f)).rectTransform, 0);
            UIFactory.Place(UIFactory.Image("Dusk", pic, new Color(0.35f, 0.15f, 0.40f)).rectTransform, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(s, s * 0.30f), new Vector2(0.5f, 0f));
            QuickKit.Circle(pic, new Vector2(s * 0.36f, s * 0.36f), Vector2.one * s * 0.26f, new Color(1f, 0.75f, 0.30f), "Planet");
            QuickKit.Line(pic, new Vector2(s * 0.2f, s * 0.3f), new Vector2(s * 0.52f, s * 0.42f), s * 0.03f, new Color(1, 0.9f, 0.6f, 0.9f));
            foreach (var st in new[] { new Vector2(-0.4f, 0.40f), new Vector2(-0.22f, 0.30f), new Vector2(0.05f, 0.44f), new Vector2(-0.42f, 0.05f), new Vector2(0.42f, -0.05f), new Vector2(-0.3f, -0.38f), new Vector2(0.36f, -0.3f), new Vector2(0.15f, 0.22f) })
                QuickKit.Circle(pic, st * s, Vector2.one * s * 0.025f, new Color(1, 1, 0.85f), "Star");
            var green = new Color(0.45f, 0.95f, 0.45f);
            QuickKit.Line(pic, new Vector2(-s * 0.1f, s * 0.12f), new Vector2(-s * 0.2f, s * 0.36f), s * 0.03f, green * 0.8f);
            QuickKit.Line(pic, new Vector2(s * 0.1f, s * 0.12f), new Vector2(s * 0.12f, s * 0.38f), s * 0.03f, green * 0.8f);
            QuickKit.Circle(pic, new Vector2(-s * 0.2f, s * 0.36f), Vector2.one * s * 0.07f, new Color(1f, 0.35f, 0.5f), "Bobble");
            QuickKit.Circle(pic, new Vector2(s * 0.12f, s * 0.38f), Vector2.one * s * 0.07f, new Color(0.4f, 0.8f, 1f), "Bobble");
            UIFactory.Place(UIFactory.Image("Body", pic, new Color(0.25f, 0.30f, 0.55f), UIFactory.RoundSprite).rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0, -s * 0.40f), new Vector2(s * 0.5f, s * 0.30f));
            QuickKit.Circle(pic, new Vector2(0, -s * 0.04f), new Vector2(s * 0.56f, s * 0.5f), green, "Head");
            QuickKit.Circle(pic, new Vector2(-s * 0.12f, 0.0f), new Vector2(s * 0.14f, s * 0.2f), new Color(0.05f, 0.05f, 0.1f), "EyeL");
            QuickKit.Circle(pic, new Vector2(s * 0.12f, 0.0f), new Vector2(s * 0.14f, s * 0.2f), new Color(0.05f, 0.05f, 0.1f), "EyeR");
            QuickKit.Circle(pic, new Vector2(-s * 0.1f, s * 0.04f), Vector2.one * s * 0.05f, Color.white, "Glint");
            QuickKit.Circle(pic, new Vector2(s * 0.14f, s * 0.04f), Vector2.one * s * 0.05f, Color.white, "Glint");
            QuickKit.Line(pic, new Vector2(-s * 0.12f, -s * 0.15f), new Vector2(0, -s * 0.2f), s * 0.025f, new Color(0.1f, 0.2f, 0.1f));
            QuickKit.Line(pic, new Vector2(0, -s * 0.2f), new Vector2(s * 0.14f, -s * 0.13f), s * 0.025f, new Color(0.1f, 0.2f, 0.1f));
            // Coloured rails along the picture's edges.
            float th = s * 0.035f;
            // Each rail is inset by half its thickness so the whole band lies inside the picture,
            // and each edge has its own colour, so an edge piece shows which way its tile is
            // turned.
            var rails = new[] { new { d = new Vector2(-s / 2, s / 2 - th / 2), e = new Vector2(s / 2, s / 2 - th / 2), c = new Color(1, 0.85f, 0.3f) }, new { d = new Vector2(-s / 2, -s / 2 + th / 2), e = new Vector2(s / 2, -s / 2 + th / 2), c = new Color(0.9f, 0.4f, 0.3f) }, new { d = new Vector2(-s / 2 + th / 2, -s / 2), e = new Vector2(-s / 2 + th / 2, s / 2), c = new Color(0.4f, 0.8f, 1f) }, new { d = new Vector2(s / 2 - th / 2, -s / 2), e = new Vector2(s / 2 - th / 2, s / 2), c = new Color(0.6f, 1f, 0.5f) } };
            foreach (var r in rails)
                QuickKit.Line(pic, r.d, r.e, th, r.c);
        }

        void Turn(int x, int y)
        {
            if (over) return;
            // Each press adds one quarter turn, wrapping 3 back to 0.
            rot[x, y] = (rot[x, y] + 1) % 4; moves++;
            AlienGame.Audio.AudioManager.PlayUI("ui_rotate", 0.5f);
            Refresh();
            // Any twisted tile leaves the game running; the win fires only when every count is 0.
            foreach (int v in rot) if (v != 0) return;
            over = true;
            AlienGame.Core.Rumble.Pulse(0.2f, 0.4f, 0.1f);
            Win("Picture perfect! The family album is saved.");
        }

        /// <summary>
        /// Counts logical turns rather than drawn angles, so the text updates at once while tiles
        /// are still spinning.
        /// </summary>
        void Refresh()
        { int twisted = 0; foreach (int v in rot) if (v != 0) twisted++; movesText.text = "Turns: " + moves + "    Tiles still twisted: " + twisted; }

        protected override void Tick(float dt)
        {
            // Tick can run before NewPuzzle has built the arrays.
            if (spinners == null) return;
            for (int x = 0; x < n; x++) for (int y = 0; y < n; y++)
            if (spinners[x, y])
            {
                // The 1-degree slack on the wrap test keeps a tile that has reached its target
                // from taking a full extra turn; for example, shown 270 with rot back to 0 gives
                // target 0, which becomes 360.
                float target = rot[x, y] * 90f;
                // Always spin forward toward the target; wrapping skips the long way round.
                if (target < shown[x, y] - 1f) target += 360f;
                // At 900 degrees per second a quarter turn takes 0.1 seconds; once shown reaches
                // 360 it folds back to 0, so it stays within one turn.
                shown[x, y] = Mathf.MoveTowards(shown[x, y], target, dt * 900f);
                if (shown[x, y] >= 360f) shown[x, y] -= 360f;
                spinners[x, y].localRotation = Quaternion.Euler(0, 0, -shown[x, y]);
            }
        }

        public override IEnumerator SolveForTest()
        {
            // Presses each tile until its count returns to 0, one press per frame, stopping as
            // soon as the win sets over.
            for (int x = 0; x < n && !over; x++)
            for (int y = 0; y < n && !over; y++)
            while (rot[x, y] != 0 && !over) { tiles[x, y].onClick.Invoke(); yield return null; }
        }
    }
}
