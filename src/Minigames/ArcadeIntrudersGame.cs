/*
 * Runs a fixed-shooter minigame on top of the PuzzleGame base: Build creates every image once and
 * ends by calling NewPuzzle, which resets all state. Tick then handles, in order, input, the
 * formation march, the player's single shot, bombs, the saucer and the win or lose checks, and
 * ends with Layout copying state onto image positions and visibility. Everything is simulated in
 * coordinates centred on the play field. Keyboard, gamepad, on-screen buttons and the SolveForTest
 * coroutine all feed the same move and fire paths. Once over is set, Tick only clears button focus
 * and returns.
 */
using System.Collections;
using System.Collections.Generic;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace AlienGame.Minigames
{
    // Classic Space Invaders: 8x4 formation marching and descending with edge-drop,
    // a mystery saucer, three bunkers. Beat KEN's high score.
    public class ArcadeIntrudersGame : PuzzleGame
    {
        /// <summary>
        /// Score that must be exceeded to win; it is also printed in the high-score label and used
        /// to recolour the score text.
        /// </summary>
        public const int ChampionScore = 12340;   // KEN's high score

        /// <summary>
        /// Play-field size. The simulation clamps and bounds against half of these values, so x
        /// runs from -380 to 380 and y from -300 to 300.
        /// </summary>
        private const float FieldW = 760f, FieldH = 600f;
        private const float CannonY = -262f, CannonSpeed = 470f, CannonHalfW = 26f;
        private const float ShotSpeed = 900f, BombSpeed = 250f;
        /// <summary>
        /// Indexed by formation row, where row 0 is the top row. The easier setting pays 1.5 times
        /// these values.
        /// </summary>
        private static readonly int[] RowPoints = { 600, 450, 450, 300 };
        private static readonly Color[] RowColors =
        {
            new Color(1f, 0.35f, 0.8f), new Color(0.35f, 0.85f, 1f), new Color(0.35f, 0.85f, 1f),
            new Color(1f, 0.9f, 0.35f)
        };

        /// <summary>
        /// Indexed [column, row]. inv holds one image per slot for the whole game, and alive
        /// decides whether Layout shows it.
        /// </summary>
        private readonly Image[,] inv = new Image[Cols, Rows];
        private readonly bool[,] alive = new bool[Cols, Rows];
        /// <summary>
        /// bombs and bombPos are parallel lists, so every add and remove must touch both at the
        /// same index.
        /// </summary>
        private readonly List<Image> bombs = new List<Image>();
        private readonly List<Image> bunkers = new List<Image>();
        /// <summary>
        /// Parallel to bunkers. A bunker with 0 or less hit points is hidden and ignored by
        /// HitBunker.
        /// </summary>
        private readonly List<int> bunkerHp = new List<int>();
        private readonly List<Image> lifeIcons = new List<Image>();
        private RectTransform field;
        private Image cannon, shot, ufo;
        private Text scoreText, hiText, bannerText;
        private Button leftBtn, rightBtn, fireBtn;
        private Sprite[] invFrames, ufoSprite, cannonSprite;

        private float cannonX;
        private bool shotActive;
        private Vector2 shotPos;
        // The formation: offset, march direction and animation frame.
        private float formX, formY, formDir = 1f, frameTimer;
        private int frame;
        private float bombTimer;
        private readonly List<Vector2> bombPos = new List<Vector2>();
        private int aliveCount;
        private int score, lives;
        private bool over;
        /// <summary>
        /// Seconds left in which bombs pass through the cannon while it blinks.
        /// </summary>
        private float invuln;          // after a hit
        private float ufoTimer;
        private bool ufoActive;
        private float ufoX, ufoDir;
        /// <summary>
        /// Seconds left before the banner text is cleared.
        /// </summary>
        private float flash;
        /// <summary>
        /// Set by SolveForTest and read by Tick. solverFire is a one-shot request that Tick clears.
        /// </summary>
        private float solverMove;
        private bool solverFire;
        /// <summary>
        /// A click on an on-screen arrow sets mouseMove to -1 or +1, and Tick resets it after about
        /// 0.18 s, so each click nudges the cannon by roughly 85 units.
        /// </summary>
        private int mouseMove;
        private float mouseHold;

        private const int Cols = 8, Rows = 4;
        private const float CellX = 70f, CellY = 54f;
        private const float InvW = 44f, InvH = 32f;

        public override string Title => "SPACE INTRUDERS";
        public override string Instructions =>
            "Move: <b>A/D</b> or stick. Fire: <b>SPACE</b> / (A). " +
            "Beat <color=#FFD040>KEN's 12,340</color> before they land. " +
            "(Yes, they're aliens. It's only a game.)";
        protected override Color AccentColor => new Color(0.45f, 1f, 0.5f);
        protected override Vector2 PanelSize => new Vector2(1000f, 940f);

        protected override void Build()
        {
            // Two invader frames let Layout animate by indexing invFrames with frame, which is 0
            // or 1. The width arguments match the pattern row lengths.
            invFrames = new[] { PixelSprite(InvaderA, 11), PixelSprite(InvaderB, 11) };
            ufoSprite = new[] { PixelSprite(UfoPat, 16) };
            cannonSprite = new[] { PixelSprite(CannonPat, 13) };

            var bezel = UIFactory.Image("Bezel", panel, new Color(0.02f, 0.03f, 0.03f), UIFactory.RoundSprite, true);
            var bRT = UIFactory.Place(bezel.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -12f),
                new Vector2(790f, 630f));
            field = UIFactory.Place(UIFactory.Image("Field", bRT, new Color(0.01f, 0.02f, 0.04f)).rectTransform,
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(FieldW, FieldH));
            UIFactory.Place(UIFactory.Image("Ground", field, new Color(0.3f, 1f, 0.4f, 0.8f)).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0f, -290f), new Vector2(740f, 3f));
            scoreText = UIFactory.Text("Score", field, "", 26, TextAnchor.UpperLeft, Color.white);
            UIFactory.Place(scoreText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-230f, 282f),
                new Vector2(300f, 30f));
            hiText = UIFactory.Text("Hi", field,
                $"HI-SCORE  KEN {ChampionScore:00000}", 26, TextAnchor.UpperRight, new Color(1f, 0.85f, 0.3f));
            UIFactory.Place(hiText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(200f, 282f),
                new Vector2(360f, 30f));
            bannerText = UIFactory.Text("Banner", field, "", 40, TextAnchor.MiddleCenter,
                new Color(0.5f, 1f, 0.55f));
            bannerText.fontStyle = FontStyle.Bold;
            UIFactory.Place(bannerText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -60f),
                new Vector2(700f, 60f));

            for (int x = 0; x < Cols; x++)
            {
                for (int y = 0; y < Rows; y++)
                {
                    inv[x, y] = UIFactory.Image($"Inv{x}_{y}", field, RowColors[y], invFrames[0]);
                    UIFactory.Place(inv[x, y].rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero,
                        new Vector2(InvW, InvH));
                }
            }
            for (int i = 0; i < 3; i++)
            {
                var bunker = UIFactory.Image($"Bunker{i}", field, new Color(0.3f, 1f, 0.4f),
                    UIFactory.RoundSprite, true);
                // The x positions work out to -240, 0 and 240. The y is -205, which is 57 above
                // the cannon line.
                UIFactory.Place(bunker.rectTransform, new Vector2(0.5f, 0.5f),
                    new Vector2(-FieldW / 2 + 140f + i * (FieldW - 280f) / 2f, CannonY + 57f),
                    new Vector2(84f, 34f));
                bunkers.Add(bunker);
                bunkerHp.Add(0);
            }
            cannon = UIFactory.Image("Cannon", field, new Color(0.4f, 1f, 0.5f), cannonSprite[0]);
            UIFactory.Place(cannon.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(52f, 30f));
            shot = UIFactory.Image("Shot", field, Color.white);
            UIFactory.Place(shot.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(4f, 18f));
            ufo = UIFactory.Image("Ufo", field, new Color(1f, 0.3f, 0.3f), ufoSprite[0]);
            UIFactory.Place(ufo.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 245f),
                new Vector2(64f, 28f));
            // Lives: three cannon sprites in the lower left.
            var lifeRow = UIFactory.Rect("Lives", field);
            UIFactory.Place(lifeRow, new Vector2(0.5f, 0.5f), new Vector2(-300f, -282f), new Vector2(160f, 26f));
            for (int i = 0; i < 3; i++)
            {
                var icon = UIFactory.Image("Life" + i, lifeRow, new Color(0.4f, 1f, 0.5f), cannonSprite[0]);
                UIFactory.Place(icon.rectTransform, new Vector2(0f, 0.5f), new Vector2(i * 44f, 0f),
                    new Vector2(36f, 20f));
                lifeIcons.Add(icon);
            }

            leftBtn = Btn("Left", panel, new Vector2(-150f, -400f), new Vector2(110f, 54f),
                new Color(0.2f, 0.3f, 0.25f), "<", () => mouseMove = -1, 34);
            // Fire is skipped when a fire key was pressed this frame, because Tick fires in that
            // case itself.
            fireBtn = Btn("Fire", panel, new Vector2(0f, -400f), new Vector2(150f, 54f),
                new Color(0.6f, 0.2f, 0.2f), "FIRE", () => { if (!FirePressed()) Fire(); }, 26);
            rightBtn = Btn("Right", panel, new Vector2(150f, -400f), new Vector2(110f, 54f),
                new Color(0.2f, 0.3f, 0.25f), ">", () => mouseMove = 1, 34);
            // Turning navigation off keeps keyboard and gamepad direction input from moving focus
            // between these buttons.
            foreach (var b in new[] { leftBtn, fireBtn, rightBtn })
                b.navigation = new Navigation { mode = Navigation.Mode.None };

            // Sets up the starting state now that field and all images exist.
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // field is null before Build has run, and the reset below needs the images that Build
            // creates.
            if (!field) return;
            score = 0;
            // easier = five cannons. KEN earned three, the hard way.
            lives = difficulty >= 2 ? 3 : 5;
            over = false;
            // Gives one second of immunity at the start of each round.
            invuln = 1f;
            flash = 0f;
            cannonX = 0f;
            // the whole formation starts high and works its way down.
            formX = 0f;
            formY = 150f;
            formDir = 1f;
            frameTimer = 0f;
            frame = 0;
            // Delays before the first bomb (1.6 s) and the first saucer (9 s).
            bombTimer = 1.6f;
            ufoTimer = 9f;
            ufoActive = false;
            shotActive = false;
            aliveCount = 0;
            for (int x = 0; x < Cols; x++)
            for (int y = 0; y < Rows; y++)
            {
                alive[x, y] = true;
                aliveCount++;
            }
            for (int i = 0; i < bunkers.Count; i++)
                bunkerHp[i] = 7;
            // Leftover bomb objects from the last round are destroyed before both parallel lists
            // are cleared.
            foreach (var bomb in bombs)
                if (bomb) Destroy(bomb.gameObject);
            bombs.Clear();
            bombPos.Clear();
            bannerText.text = "";
            Layout();
        }

        /// <summary>
        /// Maps a grid slot to field coordinates. Columns are centred on formX, and rows step down
        /// from formY. For example, column 0 sits at formX - 245, column 7 at formX + 245, and row
        /// 3 at formY - 162.
        /// </summary>
        private Vector2 InvPos(int x, int y)
        {
            return new Vector2(formX + (x - (Cols - 1) / 2f) * CellX,
                               formY - y * CellY);
        }

        /// <summary>
        /// Speed is in field units per second and rises linearly as aliveCount falls from 32, which
        /// is the full 8 by 4 grid. On the easier setting, 32 alive gives 32 and 16 alive gives 32
        /// × 1.8 = 57.6. On the harder setting, one survivor gives 52 × (1 + 2.2 × 31/32), about
        /// 162.8.
        /// </summary>
        private float FormationSpeed
        {
            // March gets faster as numbers drop, like the original cabinet.
            get
            {
                // the harder setting starts faster and speeds up more as the formation thins.
                float baseSpeed = difficulty >= 2 ? 52f : InvH;
                return baseSpeed * (1f + (difficulty >= 2 ? 2.2f : 1.6f) * (1f - aliveCount / 32f));
            }
        }

        /// <summary>
        /// Finds the leftmost and rightmost columns with any survivor. With none alive it leaves
        /// min = Cols and max = -1, which callers test for.
        /// </summary>
        private void EdgeColumns(out int min, out int max)
        {
            min = Cols;
            max = -1;
            for (int x = 0; x < Cols; x++)
            for (int y = 0; y < Rows; y++)
                if (alive[x, y])
                {
                    min = Mathf.Min(min, x);
                    max = Mathf.Max(max, x);
                }
        }

        /// <summary>
        /// Returns float.MaxValue when no invader is alive. Tick checks for a win before it uses
        /// this value.
        /// </summary>
        private float LowestInvaderY()
        {
            float low = float.MaxValue;
            for (int x = 0; x < Cols; x++)
            for (int y = 0; y < Rows; y++)
                if (alive[x, y]) low = Mathf.Min(low, InvPos(x, y).y);
            return low;
        }

        /// <summary>
        /// Returns the highest row index still alive in the column, which is the lowest invader on
        /// screen, or -1 if the column is empty.
        /// </summary>
        private int BottomOf(int col)
        {
            for (int y = Rows - 1; y >= 0; y--)
                if (alive[col, y]) return y;
            return -1;
        }

        public int Score => score;
        /// <summary>
        /// True either above the champion score or when the wave is cleared. Tick ends the game the
        /// first frame this holds.
        /// </summary>
        public bool Beaten => score > ChampionScore || aliveCount == 0;

        // ---- controls ---------------------------------------------------

        private static float MoveInput()
        {
            float x = 0f;
            var kb = Keyboard.current;
            if (kb != null)
            {
                if (kb.aKey.isPressed || kb.leftArrowKey.isPressed) x -= 1f;
                if (kb.dKey.isPressed || kb.rightArrowKey.isPressed) x += 1f;
            }
            var pad = Gamepad.current;
            if (pad != null)
            {
                float stick = pad.leftStick.x.ReadValue();
                // A stick dead zone of 0.25. Keyboard, d-pad and stick are summed, then clamped to
                // -1..1.
                if (Mathf.Abs(stick) > 0.25f) x += stick;
                if (pad.dpad.left.isPressed) x -= 1f;
                if (pad.dpad.right.isPressed) x += 1f;
            }
            return Mathf.Clamp(x, -1f, 1f);
        }

        private static bool FirePressed()
        {
            var kb = Keyboard.current;
            var pad = Gamepad.current;
            // Fires only on the frame of the press, so holding the key does not autofire.
            return (kb != null && (kb.spaceKey.wasPressedThisFrame || kb.enterKey.wasPressedThisFrame))
                   || (pad != null && (pad.buttonSouth.wasPressedThisFrame || pad.rightTrigger.wasPressedThisFrame));
        }

        private void Fire()
        {
            // Only one player shot can be in flight at a time.
            if (over || shotActive) return;
            shotActive = true;
            // The shot spawns 18 units above the cannon centre.
            shotPos = new Vector2(cannonX, CannonY + 18f);
            AudioManager.PlayUI("zap", 0.25f);
        }

        // ---- tick -------------------------------------------------------

        protected override void Tick(float dt)
        {
            var es = EventSystem.current;
            // Drops focus from the on-screen buttons. A selected Unity button would otherwise also
            // react to the event system's submit input, which these keys can trigger.
            if (es && es.currentSelectedGameObject &&
                (es.currentSelectedGameObject == leftBtn.gameObject ||
                 es.currentSelectedGameObject == fireBtn.gameObject ||
                 es.currentSelectedGameObject == rightBtn.gameObject))
                es.SetSelectedGameObject(null);
            if (over) return;
            // Caps the step at 0.05 s, so a frame hitch cannot teleport the shot (at most 45
            // units) or bombs past their hit boxes.
            dt = Mathf.Min(dt, 0.05f);

            float move = Mathf.Clamp(MoveInput() + solverMove + mouseMove, -1f, 1f);
            if (mouseMove != 0)
            {
                mouseHold += dt;
                if (mouseHold > 0.18f)
                {
                    mouseMove = 0;
                    mouseHold = 0f;
                }
            }
            // Keeps the cannon centre within ±340, which is 40 units inside each field edge.
            cannonX = Mathf.Clamp(cannonX + move * CannonSpeed * dt,
                -FieldW / 2 + 40f, FieldW / 2 - 40f);
            if (FirePressed() || solverFire)
            {
                solverFire = false;
                Fire();
            }

            // --- march ---
            float spd = FormationSpeed;
            // The march advances first, and the edge test then uses only the surviving edge
            // columns. So a cleared outer column lets the formation travel further. With all
            // columns alive, the right edge crosses 370 once formX passes 103.
            formX += formDir * spd * dt;
            EdgeColumns(out int minC, out int maxC);
            if (maxC >= 0)
            {
                float leftEdge = formX + (minC - (Cols - 1) / 2f) * CellX - InvW / 2f;
                float rightEdge = formX + (maxC - (Cols - 1) / 2f) * CellX + InvW / 2f;
                if (rightEdge > FieldW / 2 - 10f && formDir > 0f)
                {
                    formDir = -1f;
                    // Each edge reversal drops the grid 18 units. From the start, the bottom row
                    // (y = -12) needs 12 drops to pass the landing line at -222.
                    formY -= 18f;
                }
                else if (leftEdge < -FieldW / 2 + 10f && formDir < 0f)
                {
                    formDir = 1f;
                    formY -= 18f;
                }
            }
            // Animation speeds up with march speed. At speed 32 the timer fills at about 1.53 per
            // second, so the frame toggles roughly every 0.39 s.
            frameTimer += dt * (1f + spd / 60f);
            if (frameTimer > 0.6f)
            {
                frameTimer = 0f;
                frame ^= 1;
                AudioManager.PlayUI("ui_tick", 0.12f);
            }

            // --- your shot ---
            if (shotActive)
            {
                shotPos.y += ShotSpeed * dt;
                // Shot checks run in order: off the top, bunker, saucer, then invaders. The first
                // hit consumes the shot.
                if (shotPos.y > FieldH / 2)
                    shotActive = false;
                else if (HitBunker(shotPos))
                    shotActive = false;
                else if (ufoActive && Mathf.Abs(shotPos.x - ufoX) < InvH &&
                         Mathf.Abs(shotPos.y - 245f) < 16f)
                {
                    shotActive = false;
                    ufoActive = false;
                    int pts = new[] { 1000, 1500, 2000 }[Random.Range(0, 3)];
                    score += pts;
                    bannerText.text = $"MYSTERY SAUCER  +{pts}";
                    flash = 1.2f;
                    AudioManager.PlayUI("minigame_win", 0.3f);
                }
                else
                {
                    // The loop conditions include shotActive, so a shot kills at most one invader.
                    for (int x = 0; x < Cols && shotActive; x++)
                    for (int y = 0; y < Rows && shotActive; y++)
                    {
                        if (!alive[x, y]) continue;
                        Vector2 p = InvPos(x, y);
                        if (Mathf.Abs(shotPos.x - p.x) < InvW / 2 + 2f &&
                            Mathf.Abs(shotPos.y - p.y) < InvH / 2 + 6f)
                        {
                            alive[x, y] = false;
                            aliveCount--;
                            shotActive = false;
                            // Integer arithmetic, so 450 × 3 / 2 gives 675.
                            score += difficulty >= 2 ? RowPoints[y] : RowPoints[y] * 3 / 2;
                            AudioManager.PlayUI("impact_soft", 0.35f);
                        }
                    }
                }
            }

            // --- bombs: dropped by the lowest invader of a random column ---
            bombTimer -= dt;
            // The aliveCount guard keeps the column list below from being empty.
            if (bombTimer <= 0f && aliveCount > 0)
            {
                // the harder setting drops bombs more often.
                bombTimer = (difficulty >= 2 ? 0.8f : 1.7f) * Random.Range(0.7f, 1.3f);
                var cols = new List<int>();
                for (int x = 0; x < Cols; x++)
                    if (BottomOf(x) >= 0) cols.Add(x);
                int pick = cols[Random.Range(0, cols.Count)];
                int y = BottomOf(pick);
                // The bomb starts 20 units below the centre of the lowest invader in a random
                // non-empty column.
                Vector2 p = InvPos(pick, y) + Vector2.down * (InvH / 2 + 4f);
                SpawnBomb(p);
            }
            // Iterates backwards so that RemoveAt does not skip the next bomb.
            for (int i = bombPos.Count - 1; i >= 0; i--)
            {
                var p = bombPos[i];
                p.y -= BombSpeed * dt;
                bombPos[i] = p;
                bool dead = false;
                // The bomb is removed just above the ground line at -290.
                if (p.y < -288f)
                    dead = true;
                else if (HitBunker(p))
                    dead = true;
                else if (invuln <= 0f && Mathf.Abs(p.x - cannonX) < CannonHalfW &&
                         Mathf.Abs(p.y - CannonY) < 16f)
                {
                    dead = true;
                    LoseLife();
                }
                if (dead)
                {
                    Destroy(bombs[i].gameObject);
                    bombs.RemoveAt(i);
                    bombPos.RemoveAt(i);
                }
            }
            // Counts down after the bomb loop, so a hit this frame (which sets 1.6 s) starts its
            // full timer from the next frame.
            invuln = Mathf.Max(0f, invuln - dt);

            // --- mystery saucer ---
            ufoTimer -= dt;
            if (!ufoActive && ufoTimer <= 0f)
            {
                ufoActive = true;
                ufoDir = Random.value < 0.5f ? 1f : -1f;
                // The saucer enters 40 units outside the edge opposite its heading. It is dropped
                // once it is 60 units past either edge, so a pass takes about 860 / 150 ≈ 5.7 s.
                ufoX = -ufoDir * (FieldW / 2 + 40);
                // The timer keeps running while the saucer flies, so spawns are 14 s apart
                // measured from the previous spawn.
                ufoTimer = 14f;
            }
            if (ufoActive)
            {
                ufoX += ufoDir * 150f * dt;
                if (Mathf.Abs(ufoX) > FieldW / 2 + 60)
                    ufoActive = false;
            }

            flash = Mathf.Max(0f, flash - dt);
            // The banner stays while a game-over message is showing.
            if (flash <= 0f && !over) bannerText.text = "";
            Layout();

            // --- win / lose ---
            if (Beaten)
            {
                over = true;
                // Lays out again after setting over, so the final frame shows the finishing state.
                Layout();
                // A clear without passing the champion score gets the wave message; any score
                // above it gets the high-score message.
                Win(aliveCount == 0 && score <= ChampionScore
                    ? "WAVE CLEARED! The high score table is ours."
                    : $"NEW HIGH SCORE: ZRP {score:00000}! KEN is DETHRONED.");
                return;
            }
            // Landing is checked after the win check, so clearing the wave on the same frame still
            // counts as a win.
            if (LowestInvaderY() < CannonY + 40f)
            {
                over = true;
                bannerText.text = "THEY LANDED!";
                Lose("GAME OVER - the formation landed. (Embarrassing, for an alien.)");
            }
        }

        private void SpawnBomb(Vector2 at)
        {
            var b = UIFactory.Image("Bomb", field, new Color(1f, 0.55f, 0.3f));
            UIFactory.Place(b.rectTransform, new Vector2(0.5f, 0.5f), at, new Vector2(6f, 16f));
            bombs.Add(b);
            bombPos.Add(at);
        }

        /// <summary>
        /// Each hit from either side removes one of the bunker's 7 points, and true consumes the
        /// projectile. The box is ±42 by ±17, about half the bunker's 84 × 34 size.
        /// </summary>
        private bool HitBunker(Vector2 p)
        {
            for (int i = 0; i < bunkers.Count; i++)
            {
                if (bunkerHp[i] <= 0) continue;
                var rt = bunkers[i].rectTransform;
                Vector2 c = rt.anchoredPosition;
                if (Mathf.Abs(p.x - c.x) < 42f && Mathf.Abs(p.y - c.y) < 17f)
                {
                    bunkerHp[i]--;
                    return true;
                }
            }
            return false;
        }

        private void LoseLife()
        {
            lives--;
            // Losing a life resets invulnerability to 1.6 s and leaves the cannon where it is.
            invuln = 1.6f;
            AudioManager.PlayUI("ui_deny", 0.6f);
            Rumble.Pulse(0.6f, 0.3f, 0.25f);
            if (lives <= 0)
            {
                over = true;
                Lose("GAME OVER - out of cannons. KEN keeps his crown... for now.");
            }
            else
            {
                bannerText.text = "OUCH!";
                flash = 0.8f;
            }
        }

        private void Lose(string text)
        {
            // Writes the red message to the base class status text before calling Finish(false).
            statusText.text = "<color=#FF6666>" + text + "</color>";
            Finish(false);
        }

        private void Layout()
        {
            for (int x = 0; x < Cols; x++)
            for (int y = 0; y < Rows; y++)
            {
                var img = inv[x, y];
                img.enabled = alive[x, y];
                if (!alive[x, y]) continue;
                img.sprite = invFrames[frame];
                img.rectTransform.anchoredPosition = InvPos(x, y);
            }
            cannon.rectTransform.anchoredPosition = new Vector2(cannonX, CannonY);
            // During invulnerability the cannon blinks, visible for the last 60% of each 0.1 s
            // period.
            cannon.enabled = invuln <= 0f || Mathf.Repeat(Time.unscaledTime * 10f, 1f) > 0.4f;
            shot.enabled = shotActive;
            if (shotActive) shot.rectTransform.anchoredPosition = shotPos;
            for (int i = 0; i < bombs.Count; i++)
                bombs[i].rectTransform.anchoredPosition = bombPos[i];
            for (int i = 0; i < bunkers.Count; i++)
            {
                bunkers[i].enabled = bunkerHp[i] > 0;
                // Alpha fades with damage: 7 hit points give 1.0, and 1 hit point gives about
                // 0.36.
                bunkers[i].color = new Color(0.3f, 1f, 0.4f, 0.25f + 0.75f * bunkerHp[i] / 7f);
            }
            ufo.enabled = ufoActive;
            if (ufoActive)
                ufo.rectTransform.anchoredPosition = new Vector2(ufoX, 245f);
            for (int i = 0; i < lifeIcons.Count; i++)
                lifeIcons[i].enabled = i < lives;
            scoreText.text = $"SCORE  {score:00000}";
            scoreText.color = score > ChampionScore ? new Color(0.5f, 1f, 0.55f) : Color.white;
        }

        /// <summary>
        /// Builds a white sprite from a text pattern where '#' marks an opaque pixel. Tinting comes
        /// from the Image colour.
        /// </summary>
        private static Sprite PixelSprite(string[] pat, int w)
        {
            int h = pat.Length;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            var cols = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    cols[(h - 1 - y) * w + x] = (x < pat[y].Length && pat[y][x] == '#')
                        ? new Color32(255, 255, 255, 255)
                        : new Color32(0, 0, 0, 0);
            tex.SetPixels32(cols);
            tex.Apply();
            // Uses point filtering and 10 pixels per unit. The Image size set in Build decides the
            // displayed size.
            return Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 10f);
        }

        private static readonly string[] InvaderA =
        {
            "..#.....#..",
            "...#...#...",
            "..#######..",
            ".##.###.##.",
            "###########",
            "#.#######.#",
            "#.#.....#.#",
            "...##.##...",
        };
        private static readonly string[] InvaderB =
        {
            "..#.....#..",
            "#..#...#..#",
            "#.#######.#",
            "###.###.###",
            "###########",
            ".#########.",
            "..#.....#..",
            ".#.......#.",
        };
        private static readonly string[] UfoPat =
        {
            ".....######.....",
            "...##########...",
            "..############..",
            ".##.##.##.##.##.",
            "################",
            "..###..##..###..",
            "...#........#...",
        };
        private static readonly string[] CannonPat =
        {
            "......#......",
            ".....###.....",
            ".....###.....",
            ".###########.",
            "#############",
            "#############",
            "#############",
        };

        // ---- solver -----------------------------------------------------

        public override IEnumerator SolveForTest()
        {
            // Dodge incoming bombs, otherwise take out the lowest invader of the column
            // that will be closest to the cannon when its shot arrives.
            float guard = 0f;
            // Runs until the game ends or 240 s of unscaled time pass, yielding once per frame so
            // Tick can consume solverMove and solverFire.
            while (!over && guard < 240f)
            {
                guard += Time.unscaledDeltaTime;
                float step = 0f;
                // Dodges any bomb between 150 above and 10 below the cannon line within ±48 in x,
                // stepping away from it. When several qualify, the last one in the list decides.
                foreach (var p in bombPos)
                    if (p.y < CannonY + 150f && p.y > CannonY - 10f &&
                        Mathf.Abs(p.x - cannonX) < 48f)
                        step = p.x >= cannonX ? -1f : 1f;
                if (step != 0f)
                {
                    // Near either clamp at ±340, the solver steps inward instead, so it is not
                    // pinned against the wall.
                    if (cannonX < -310f) step = 1f;
                    if (cannonX > 310f) step = -1f;
                    solverMove = step;
                    yield return null;
                    continue;
                }
                // Aim at the column that lines up first.
                float bestGap = float.MaxValue, bestX = cannonX;
                for (int x = 0; x < Cols; x++)
                {
                    int y = BottomOf(x);
                    if (y < 0) continue;
                    Vector2 p = InvPos(x, y);
                    // Predicts where each column's lowest invader will be when a shot from the
                    // cannon line reaches it. From y = -12, travel is 250 / 900 ≈ 0.28 s, so at
                    // speed 32 the lead is about 9 units in the march direction.
                    float travel = (p.y - CannonY) / ShotSpeed;
                    float under = p.x + formDir * FormationSpeed * travel;
                    float gap = Mathf.Abs(under - cannonX);
                    if (gap < bestGap)
                    {
                        bestGap = gap;
                        bestX = under;
                    }
                }
                float d = bestX - cannonX;
                // Steers in proportion to the gap, reaching full speed at 30 units, with a 6-unit
                // dead zone to stop jitter. It fires once within 12 units if no shot is in flight.
                solverMove = Mathf.Abs(d) < 6f ? 0f : Mathf.Clamp(d / 30f, -1f, 1f);
                if (Mathf.Abs(d) < 12f && !shotActive)
                    solverFire = true;
                yield return null;
            }
            // Clears the steering input so the cannon stops after the coroutine ends.
            solverMove = 0f;
        }
    }
}
