/*
 * Runs a memorise-then-walk minigame on a grid of tile buttons. NewPuzzle sizes the grid by
 * difficulty, MakePath picks a random left-to-right safe route, and ResetWalk starts a reveal
 * phase. While showing is true, Tick uncovers the route tile by tile, holds it, then unlocks the
 * buttons. Step then checks each click for adjacency and safety; three zaps fail the game and
 * reaching the last route tile wins it. Refresh repaints every tile each frame from the shared
 * showing, showIndex, walked and zap fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using AlienGame.Core;
using AlienGame.UI;
using AlienGame.Audio;

namespace AlienGame.Minigames
{
    /// <summary>Quick-Path-Trace - memorize safe path, then adjacent-only walk.</summary>
    public class QuickPathTrace : PuzzleGame
    {
        const int MaxStrikes = 3;
        /// <summary>
        /// showIndex counts how many route tiles are currently revealed; holdTime is how long the
        /// full route stays visible before play begins.
        /// </summary>
        int w, h, strikes, showIndex; float showTimer, holdTime;
        bool showing, over;
        Button[,] tiles; bool[,] safe, walked;
        Vector2Int pos;
        RectTransform board, marker;
        Image[] pips;
        /// <summary>
        /// zapFlash counts down from 0.5 seconds after a wrong step and tints zapCell red while it
        /// is above zero.
        /// </summary>
        float zapFlash; Vector2Int zapCell;

        public override string Title { get { return "LASER FLOOR"; } }
        public override string Instructions { get { return "Memorise the safe path, then cross the floor one tile at a time. Step next to you only!"; } }
        protected override Color AccentColor { get { return new Color(1f, 0.4f, 0.4f); } }
        protected override Vector2 PanelSize { get { return new Vector2(1000, 820); } }
        protected override void Build()
        {
            board = UIFactory.Place(UIFactory.Image("Floor", panel, new Color(0.05f, 0.05f, 0.08f), UIFactory.RoundSprite).rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -25f), new Vector2(860f, 560f));
            NewPuzzle();
        }
        protected override void NewPuzzle()
        {
            if (!board) return;
            // Clearing every child of the board also removes the previous marker and IN/OUT
            // labels, so a rebuild never stacks duplicates.
            foreach (Transform c in board) UnityEngine.Object.Destroy(c.gameObject);
            // Difficulty 2 or more gives a 6 by 5 grid with a 0.9 second hold; anything lower
            // gives 5 by 4 with 1.5 seconds.
            w = difficulty >= 2 ? 6 : 5; h = difficulty >= 2 ? 5 : 4;
            holdTime = difficulty >= 2 ? 0.9f : 1.5f;
            strikes = 0; over = false;
            MakePath();
            // Tiles are square and fit both limits; for 6 by 5, min(820/6, 520/5) is 104, making
            // the board 814 by 550 with side room for the labels.
            float sz = Mathf.Min(820f / w, 520f / h);
            board.sizeDelta = new Vector2(w * sz + 190, h * sz + 30);
            tiles = new Button[w, h];
            var sels = new Selectable[w, h];
            for (int x = 0; x < w; x++) for (int y = 0; y < h; y++)
            {
                // The loop counters are shared across iterations, so each click handler needs its
                // own copy of the cell.
                Vector2Int cEnd = new Vector2Int(x, y);
                // Columns are centred on the board, and row 0 is drawn at the top because y is
                // subtracted from the centre row.
                Vector2 p = new Vector2((x - (w - 1) / 2f) * sz, ((h - 1) / 2f - y) * sz);
                tiles[x, y] = Btn("Tile" + x + "_" + y, board, p, new Vector2(sz - 10, sz - 10), TileDark, "", () => Step(cEnd), 26);
                QuickKit.SolidWhenDisabled(tiles[x, y]);
                sels[x, y] = tiles[x, y];
            }
            PuzzleGame.GridNav(sels);
            // IN/OUT
            var inL = UIFactory.Text("In", board, "IN", 24, TextAnchor.MiddleCenter, QuickKit.Good).rectTransform;
            Vector2 rightDir = new Vector2(0.5f, 0.5f);
            // IN sits 66 units left of the grid on the start row; OUT sits 66 units right of the
            // grid on the end row.
            float maxX = -(w / 2f) * sz - 66;
            float outY = (h - 1) / 2f;
            { var c0 = path[0]; UIFactory.Place(inL, rightDir, new Vector2(maxX, (outY - c0.y) * sz), new Vector2(80, 36)); }
            var outL = UIFactory.Text("Out", board, "OUT", 24, TextAnchor.MiddleCenter, QuickKit.Good).rectTransform;
            Vector2 upDir = new Vector2(0.5f, 0.5f);
            float maxY = (w / 2f) * sz + 66;
            { var c1 = path[path.Count - 1]; UIFactory.Place(outL, upDir, new Vector2(maxY, (outY - c1.y) * sz), new Vector2(80, 36)); }
            // Alien on the safe path
            marker = QuickKit.Alien(board, Vector2.zero, sz * 0.7f, new QuickKit.AlienLook { body = new Color(0.45f, 1f, 0.5f), eyes = 2, antennae = true, smile = true, eyeScale = 1f });
            pips = QuickKit.Pips(panel, 3, new Vector2(0, 280), pips);
            ResetWalk();
        }

        readonly List<Vector2Int> path = new List<Vector2Int>();
        void MakePath()
        {
            path.Clear(); safe = new bool[w, h];
            // The route starts on a random row of the first column and stops as soon as it reaches
            // the last column.
            var p = new Vector2Int(0, UnityEngine.Random.Range(0, h)); path.Add(p);
            int straight = 0;
            while (p.x < w - 1)
            {
                var opts = new List<Vector2Int> { new Vector2Int(1, 0) };
                // straight counts consecutive vertical moves, so at most two happen before a
                // forced step right; skipping cells already on the route stops it doubling back.
                if (straight < 2 && p.y > 0 && !path.Contains(p + new Vector2Int(0, -1))) opts.Add(new Vector2Int(0, -1));
                if (straight < 2 && p.y < h - 1 && !path.Contains(p + new Vector2Int(0, 1))) opts.Add(new Vector2Int(0, 1));
                // When a vertical move is available it is taken 55% of the time, chosen at random
                // from index 1 onward; otherwise the route steps right.
                Vector2Int m = opts.Count > 1 && UnityEngine.Random.value < 0.55f ? opts[UnityEngine.Random.Range(1, opts.Count)] : opts[0];
                straight = m.x == 0 ? straight + 1 : 0;
                p += m; path.Add(p);
            }
            foreach (var c in path) safe[c.x, c.y] = true;
        }

        static readonly Color TileDark = new Color(0.12f, 0.12f, 0.18f);
        static readonly Color TileSafe = new Color(0.25f, 0.8f, 0.4f);
        static readonly Color TileWalked = new Color(0.18f, 0.45f, 0.3f);

        Vector2 TilePos(Vector2Int c) { return tiles[c.x, c.y].transform.GetComponent<RectTransform>().anchoredPosition; }

        void ResetWalk()
        {
            // Strikes are not reset here, so a zap sends the player back to the start but keeps
            // earlier strikes.
            walked = new bool[w, h]; pos = path[0]; walked[pos.x, pos.y] = true;
            showing = true; showIndex = 0; showTimer = 0.5f;
            statusText.text = "<color=#FFD040>Memorise the safe path...</color>";
            foreach (var b in tiles) b.interactable = false;
            Refresh(); PuzzleGame.Select(tiles[pos.x, pos.y]);
        }

        protected override void Tick(float dt)
        {
            if (marker) marker.anchoredPosition = Vector2.Lerp(marker.anchoredPosition, TilePos(pos), dt * 18);
            zapFlash = Mathf.Max(0, zapFlash - dt);
            // Repainting continues after the game ends so a final zap flash can still fade out.
            if (over) { Refresh(); return; }
            if (showing)
            {
                showTimer -= dt;
                if (showTimer <= 0)
                {
                    // showIndex 0 to path.Count adds one tile every 0.09 seconds; at path.Count
                    // the full route holds for holdTime; past that the reveal ends and the tiles
                    // are enabled.
                    if (showIndex < path.Count)
                    {
                        showIndex++;
                        showTimer = 0.09f;
                        AlienGame.Audio.AudioManager.PlayUI("ui_tick", 0.25f);
                    }
                    else if (showIndex == path.Count)
                    {
                        showIndex++;
                        showTimer = holdTime;
                    }
                    else
                    {
                        showing = false;
                        foreach (var b in tiles) b.interactable = true;
                        statusText.text = "GO! Step onto the tile next to you.";
                        PuzzleGame.Select(tiles[pos.x, pos.y]);
                    }
                }
            }
            Refresh();
        }

        void Refresh()
        {
            for (int x = 0; x < w; x++) for (int y = 0; y < h; y++)
            {
                var c = new Vector2Int(x, y);
                Color col = TileDark;
                int idx = path.IndexOf(c);
                if (showing && idx >= 0 && idx < showIndex) col = TileSafe;
                else if (walked[x, y]) col = TileWalked;
                // Zap flash: red for a moment after a wrong step.
                if (zapFlash > 0 && c == zapCell) col = Color.Lerp(col, QuickKit.Bad, zapFlash / 0.5f);
                // col has been blended toward red by zapFlash / 0.5, fully red at the moment of
                // the zap and back to its base colour after half a second.
                tiles[x, y].GetComponent<Image>().color = col;
            }
        }

        void Step(Vector2Int c)
        {
            if (over || showing) return;
            // The Manhattan distance must be exactly 1, so diagonal clicks and clicks on the
            // current tile are refused without a strike.
            if (Mathf.Abs(c.x - pos.x) + Mathf.Abs(c.y - pos.y) != 1)
            {
                AlienGame.Audio.AudioManager.PlayUI("ui_deny", 0.3f);
                statusText.text = "<color=#FFAA44>Too far - step onto a tile next to you.</color>";
                return;
            }
            // Stepping back onto an earlier route tile is allowed; only tiles off the route cost a
            // strike.
            if (!safe[c.x, c.y])
            {
                strikes++; QuickKit.SetPips(pips, strikes);
                zapCell = c; zapFlash = 0.5f;
                AlienGame.Audio.AudioManager.PlayUI("zap_hit", 0.6f);
                AlienGame.Core.Rumble.Pulse(0.7f, 0.3f, 0.25f);
                // On the third strike the game fails; otherwise ResetWalk replays the reveal, and
                // the ZAP message is set after it because ResetWalk writes its own status line.
                if (strikes >= MaxStrikes) { over = true; statusText.text = "<color=#FF6666>ZAPPED! Your antennae are smoking. Mission failed.</color>"; Finish(false, false); }
                else { ResetWalk(); statusText.text = "<color=#FFAA44>ZAP! Back to the start - watch again...</color>"; }
                return;
            }
            pos = c; walked[c.x, c.y] = true;
            AlienGame.Audio.AudioManager.PlayUI("ui_tick", 0.5f);
            if (c == path[path.Count - 1]) { over = true; Win("Made it across without a single zap!"); }
            else statusText.text = "Keep going...";
        }

        public override IEnumerator SolveForTest()
        {
            // guard sums unscaled time, so the loop gives up after about 60 seconds even if the
            // game never ends.
            float guard = 0;
            while (!over && guard < 60f)
            {
                guard += Time.unscaledDeltaTime;
                if (showing) { yield return null; continue; }
                // Clicks the route cell after the current one; pos is always a route cell because
                // Step only accepts safe tiles.
                int i = path.IndexOf(pos); var nx = path[i + 1];
                tiles[nx.x, nx.y].onClick.Invoke();
                yield return null;
            }
        }
    }
}
