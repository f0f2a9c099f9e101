/*
 * Runs a claw-machine minigame inside a PuzzleGame panel. Build lays out the cabinet once, and
 * NewPuzzle rebuilds the plushies and the claw for each round. Tick then drives a phase machine
 * from Ready through a horizontal move, a vertical move, a drop and a return home, and each move
 * ends when its input is released. Grab uses TopUnder to pick the topmost plushie under the claw,
 * and Delivered removes whatever came home, then wins, ends on zero coins, or rearms. The order of
 * the plushes list is both draw order and hit priority. SolveForTest plays the game by setting the
 * same input flags a player would.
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
    // "Arcade Claw": a UFO catcher.
    //
    // Each coin buys one pass: HOLD right to slide the crossbar and let go
    // to stop it, then HOLD up and let go to drop the claw.
    //
    // Mega Zorpy has little plushies sitting on him. While any of them is
    // on him, he is pinned and the claw can't lift him. Once he is free,
    // the claw has to come down on the small GOLD TAG on his head. The
    // prize chute sits at the claw's home corner.
    public class ArcadeClawGame : PuzzleGame
    {
        public override string Title => "MEGA UFO CATCHER";
        public override string Instructions => "HOLD <b>right</b>, let go. HOLD <b>up</b>, let go: DROP! Lift off the plushies pinning <color=#9CFF9C>MEGA ZORPY</color>, then hook his <color=#FFD040>gold tag</color>.";
        protected override Color AccentColor => new Color(0.85f, 0.55f, 1f);
        protected override Vector2 PanelSize => new Vector2(1000, 900);
        /// <summary>
        /// Radius around the tag centre, in pit pixels, that the claw must land within; difficulty
        /// 2 and up narrows it from 32 to 20.
        /// </summary>
        float TagTolerance => difficulty >= 2 ? 20f : 32f;

        RectTransform pit, clawRt, shadowRt, tagRt, chute;
        Image clawImg;
        readonly List<Plush> plushes = new List<Plush>();
        Plush mega;
        /// <summary>
        /// Offset of the tag from Mega Zorpy's centre. It is used both to draw the tag and to test
        /// a hit, so what is drawn and what counts always match.
        /// </summary>
        Vector2 tagLocal;

        /// <summary>
        /// Positions are anchored at the pit centre, so x runs from -360 to 360 and y from -220 to
        /// 220. Tick caps the claw at x 330 and y 190.
        /// </summary>
        const float PitW = 720f, PitH = 440f, ClawSpeed = 210f;
        const float MegaR = 92f, SmallR = 36f, TagR = 13f;
        /// <summary>
        /// Start and end point of every pass, and also where the chute is placed, so a carried
        /// plushie is delivered by reaching it.
        /// </summary>
        static readonly Vector2 Home = new Vector2(-300, -170);
        Vector2 claw;
        Phase phase;
        Plush carrying;
        float anim;
        /// <summary>
        /// coins is decremented when a pass starts; maxCoins is kept only to draw the coin bar.
        /// </summary>
        int coins, maxCoins;
        bool won;
        Text coinText, hintText;
        HoldButton holdRight, holdUp;
        /// <summary>
        /// Set only by SolveForTest to act as held inputs.
        /// </summary>
        bool solverRight, solverUp;

        /// <summary>
        /// Done has no case in Tick, so once it is reached nothing moves and no input is read.
        /// </summary>
        enum Phase { Ready, MovingX, WaitY, MovingY, Dropping, Returning, Done }
        class Plush
        {
            public Vector2 pos;
            public float r;
            /// <summary>
            /// gone marks a plushie already delivered, so hit tests and pin counts skip it. onMega
            /// marks the plushies that count as pinning.
            /// </summary>
            public bool mega, gone, onMega;
            public Color col;
            public RectTransform rt;
        }

        // On-screen buttons that report whether they are being held down.
        public class HoldButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
        {
            public bool Held { get; private set; }
            public void OnPointerDown(PointerEventData e) => Held = true;
            public void OnPointerUp(PointerEventData e) => Held = false;
            /// <summary>
            /// Leaving the button also clears Held, so dragging the pointer off counts as letting
            /// go.
            /// </summary>
            public void OnPointerExit(PointerEventData e) => Held = false;
            public static HoldButton Make(RectTransform parent, string label, Vector2 pos, Color c)
            {
                // The image is a raycast target so pointer events reach the HoldButton component
                // added below.
                var b = UIFactory.Image("Hold " + label, parent, c, UIFactory.RoundSprite);
                b.raycastTarget = true;
                UIFactory.Place(b.rectTransform, new Vector2(0.5f, 0.5f), pos, new Vector2(180, 64));
                UIFactory.Stretch(UIFactory.Text("Label", b.transform, label, 26, TextAnchor.MiddleCenter, Color.white).rectTransform);
                return b.gameObject.AddComponent<HoldButton>();
            }
        }

        /// <summary>
        /// Must run before NewPuzzle does any work, because NewPuzzle returns early while pit is
        /// still unset.
        /// </summary>
        protected override void Build()
        {
            var cab = UIFactory.Place(UIFactory.Image("Cabinet", panel, new Color(0.45f, 0.12f, 0.6f), UIFactory.RoundSprite).rectTransform,
                new Vector2(0.5f, 0.5f), new Vector2(0, 0), new Vector2(PitW + 40, PitH + 40));
            pit = UIFactory.Place(UIFactory.Image("Pit", cab, new Color(0.98f, 0.85f, 0.92f), UIFactory.RoundSprite).rectTransform,
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(PitW, PitH));
            // Checkerboard of 60x55 tiles placed only where x+y is even, with centres from -330 to
            // 330 across and -192 to 193 up.
            for (int x = 0; x < 12; x++) for (int y = 0; y < 8; y++) if ((x + y) % 2 == 0)
                UIFactory.Place(UIFactory.Image("Tile", pit, new Color(0.95f, 0.75f, 0.85f), null, false).rectTransform,
                    new Vector2(0.5f, 0.5f), new Vector2(x * 60 - 330, y * 55 - 192), new Vector2(60, 55));
            chute = UIFactory.Place(UIFactory.Image("Chute", pit, new Color(0.12f, 0.08f, 0.15f), UIFactory.RoundSprite).rectTransform,
                new Vector2(0.5f, 0.5f), Home, new Vector2(100, 80));
            UIFactory.Stretch(UIFactory.Text("ChuteLabel", chute, "PRIZE", 20, TextAnchor.MiddleCenter, new Color(1, 0.85f, 0.4f)).rectTransform);

            coinText = UIFactory.Text("Coins", panel, "", 26, TextAnchor.MiddleLeft, new Color(1, 0.85f, 0.4f));
            UIFactory.Place(coinText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-250, -280), new Vector2(420, 40));
            hintText = UIFactory.Text("Hint", panel, "", 24, TextAnchor.MiddleRight, new Color(1, 1, 1, 0.75f));
            UIFactory.Place(hintText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(200, -280), new Vector2(500, 40));
            holdRight = HoldButton.Make(panel, "HOLD >", new Vector2(-110, -345), new Color(0.3f, 0.25f, 0.50f));
            holdUp = HoldButton.Make(panel, "HOLD ^", new Vector2(110, -345), new Color(0.3f, 0.25f, 0.50f));
            NewPuzzle();
        }

        protected override void NewPuzzle()
        {
            // Guards against NewPuzzle being called before Build has created the pit.
            if (!pit) return;
            // Destroys the last round's plushies, claw and shadow so a restart doesn't stack
            // duplicates.
            foreach (var p in plushes) if (p.rt) Destroy(p.rt.gameObject);
            plushes.Clear();
            if (clawRt) Destroy(clawRt.gameObject);
            if (shadowRt) Destroy(shadowRt.gameObject);

            maxCoins = difficulty >= 2 ? 5 : 10;
            coins = maxCoins;
            won = false;

            // These ranges keep his 92 radius inside the pit: a centre at x 248 puts his edge at
            // 340 of 360, and y 108 puts it at 200 of 220.
            var megaPos = new Vector2(Random.Range(-40f, 248f), Random.Range(-98f, 108f));
            mega = new Plush { pos = megaPos, r = MegaR, mega = true, col = new Color(0.45f, 0.9f, 0.45f) };
            // The tag sits somewhere on the upper half of his head.
            float ang = Random.Range(40f, 140f) * Mathf.Deg2Rad;
            // With an angle of 40 to 140 degrees and a radius of 0.6 × 92 = 55.2, an angle of 90
            // gives a tagLocal of (0, 55.2).
            tagLocal = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang)) * MegaR * 0.6f;
            plushes.Add(mega);

            var cols = new[] {
                new Color(1f, 0.60f, 0.75f), new Color(0.55f, 0.8f, 1f),
                new Color(1f, 0.9f, 0.45f), new Color(0.85f, 0.6f, 1f), new Color(1f, 0.7f, 0.45f) };
            // One plushie sits right over the tag.
            var tagPlush = new Plush { pos = megaPos + tagLocal + Random.insideUnitCircle * 10f,
                r = SmallR, onMega = true, col = cols[0] };
            // A second one sits elsewhere on him.
            Vector3 rotatedTag = Quaternion.Euler(0, 0, Random.Range(120f, 240f)) * (Vector3)tagLocal;
            // The tag direction is turned 120 to 240 degrees and scaled by 0.9, so this plushie
            // sits about 50 from his centre, roughly opposite the tag.
            var secondPlush = new Plush { pos = megaPos + (Vector2)(rotatedTag) * 0.9f,
                r = SmallR, onMega = true, col = cols[1] };
            // guard caps the loop at 200 tries, so fewer than five loose plushies can result if
            // spots keep getting rejected.
            int n = 0, guard = 0;
            var others = new List<Plush>();
            while (n < 5 && guard++ < 200)
            {
                var p = new Vector2(Random.Range(-310f, 310f), Random.Range(-170f, 170f));
                // Loose plushies stay at least 138 from his centre and 110 from the chute, and at
                // least 2.2 × 36 = 79.2 apart from each other.
                if ((p - megaPos).magnitude < MegaR + 46f) continue;
                if ((p - Home).magnitude < 110f) continue;
                bool bad = false;
                foreach (var o in others) if ((o.pos - p).magnitude < SmallR * 2.2f) bad = true;
                if (bad) continue;
                // Colours start at index 2, so the first three loose ones use cols[2..4], then
                // they wrap to 0 and 1.
                others.Add(new Plush { pos = p, r = SmallR, col = cols[(n + 2) % cols.Length] });
                n++;
            }
            plushes.AddRange(others);
            // tagPlush and secondPlush go last so they are drawn over Mega Zorpy and the loose
            // plushies, and TopUnder, which scans from the end, hits them first. secondPlush follows
            // tagPlush, so where the two overlap secondPlush is on top.
            plushes.Add(tagPlush); plushes.Add(secondPlush);

            // Each plushie is created in list order, so later ones become later siblings in the
            // pit and are drawn over earlier ones.
            foreach (var p in plushes) p.rt = DrawPlush(p);

            // The shadow is created before the claw so the claw draws above it.
            shadowRt = UIFactory.Place(UIFactory.Image("ClawShadow", pit, new Color(0, 0, 0, 0.25f), UIFactory.CircleSprite, false).rectTransform,
                new Vector2(0.5f, 0.5f), Home, new Vector2(46, 46));
            clawRt = UIFactory.Place(UIFactory.Rect("Claw", pit), new Vector2(0.5f, 0.5f), Home, new Vector2(80, 80));
            clawImg = UIFactory.Image("Ring", clawRt, new Color(0.95f, 0.75f, 0.3f), UIFactory.RingSprite, false);
            UIFactory.Stretch(clawImg.rectTransform, 14);
            for (int i = 0; i < 3; i++)
            {
                var prong = UIFactory.Image("Prong" + i, clawRt, new Color(0.75f, 0.78f, 0.82f), UIFactory.RoundSprite);
                // Three prongs at 120-degree steps, each 30 from the hub and rotated to point
                // outward.
                UIFactory.Place(prong.rectTransform, new Vector2(0.5f, 0.5f),
                    Quaternion.Euler(0, 0, i * 120f) * new Vector2(0, 30), new Vector2(10, 26));
                prong.rectTransform.localRotation = Quaternion.Euler(0, 0, i * 120f);
            }
            UIFactory.Place(UIFactory.Image("Hub", clawRt, new Color(0.95f, 0.75f, 0.3f), UIFactory.CircleSprite, false).rectTransform,
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(16, 16));
            // Resets the claw to Home in Ready with nothing held, ready for the first coin.
            claw = Home;
            phase = Phase.Ready;
            carrying = null;
            Refresh();
        }

        RectTransform DrawPlush(Plush p)
        {
            var plush = UIFactory.Image(p.mega ? "MegaZorpy" : "Plush", pit, p.col, UIFactory.CircleSprite, false);
            var rt = UIFactory.Place(plush.rectTransform, new Vector2(0.5f, 0.5f), p.pos, Vector2.one * p.r * 2f);
            // Scales the face to the plushie size; for Mega Zorpy s = 92 / 36 ≈ 2.56.
            float s = p.r / SmallR;
            for (int side = -1; side <= 1; side += 2)
            {
                UIFactory.Place(UIFactory.Image("Eye", rt, new Color(0.08f, 0.06f, 0.12f), UIFactory.CircleSprite, false).rectTransform,
                    new Vector2(0.5f, 0.5f), new Vector2(side * 12f * s, 4f * s), new Vector2(TagR, 16f) * s);
                var ear = UIFactory.Image("Ear", rt, p.col * 0.85f, UIFactory.CircleSprite, false);
                UIFactory.Place(ear.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(side * 24f * s, 26f * s), new Vector2(16, 16) * s);
                // Moves the ear to the front of its siblings so the eyes draw over it.
                ear.transform.SetAsFirstSibling();
            }
            if (p.mega)
            {
                UIFactory.Place(UIFactory.Text("Name", rt, "MEGA ZORPY", 18, TextAnchor.MiddleCenter, new Color(0.1f, 0.3f, 0.1f)).rectTransform,
                    new Vector2(0.5f, 0.5f), new Vector2(0, -50), new Vector2(160, 26));
                // The tag is a child of his rect at tagLocal, so it moves with him when he is
                // carried; it is reassigned each round.
                tagRt = UIFactory.Place(UIFactory.Image("TagLoop", rt, new Color(1f, 0.8f, 0.25f), UIFactory.RingSprite, false).rectTransform,
                    new Vector2(0.5f, 0.5f), tagLocal, Vector2.one * TagR * 2.2f);
                var glint = UIFactory.Image("Glint", tagRt, new Color(1, 1, 0.8f, 0.8f), UIFactory.CircleSprite, false);
                UIFactory.Place(glint.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(4, 4), new Vector2(6, 6));
            }
            return rt;
        }

        // Hold right, let go. Hold up, let go. Both are "is it pressed
        // RIGHT NOW" because the whole game is.
        static bool RightHeld()
        {
            var kb = Keyboard.current; var gp = Gamepad.current;
            // A missing keyboard or gamepad gives a null current device, hence the checks; the
            // stick counts past half deflection.
            return (kb != null && (kb.dKey.isPressed || kb.rightArrowKey.isPressed)) ||
                   (gp != null && (gp.dpad.right.isPressed || gp.leftStick.x.ReadValue() > 0.5f));
        }
        static bool UpHeld()
        {
            var kb = Keyboard.current; var gp = Gamepad.current;
            return (kb != null && (kb.wKey.isPressed || kb.upArrowKey.isPressed)) ||
                   (gp != null && (gp.dpad.up.isPressed || gp.leftStick.y.ReadValue() > 0.5f));
        }
        /// <summary>
        /// Any source counts as held; the Unity bool check on holdRight treats a destroyed button
        /// as not held.
        /// </summary>
        bool RightInput => RightHeld() || solverRight || (holdRight && holdRight.Held);
        bool UpInput => UpHeld() || solverUp || (holdUp && holdUp.Held);

        protected override void Tick(float dt)
        {
            var es = EventSystem.current;
            // Clears the EventSystem selection whenever it lands on either hold button.
            if (es && es.currentSelectedGameObject && holdRight &&
                (es.currentSelectedGameObject == holdRight.gameObject || es.currentSelectedGameObject == holdUp.gameObject))
                es.SetSelectedGameObject(null);
            // A long frame is clamped to 0.05 s, so the claw moves at most 210 × 0.05 = 10.5 px in
            // one step.
            dt = Mathf.Min(dt, 0.05f);
            switch (phase)
            {
                case Phase.Ready:
                    // Only right starts a pass, and the coin is spent here. Delivered ends the
                    // game at zero coins, so Ready is not reached with none left.
                    if (RightInput)
                    {
                        phase = Phase.MovingX;
                        coins--;
                        AudioManager.PlayUI("ui_tick", 0.5f);
                    }
                    break;
                case Phase.MovingX:
                    // The claw can only move right and then up from Home, so each pass can only
                    // reach points above and to the right of the chute.
                    if (RightInput) claw.x = Mathf.Min(claw.x + ClawSpeed * dt, 330);
                    else phase = Phase.WaitY;
                    break;
                case Phase.WaitY:
                    if (UpInput) phase = Phase.MovingY;
                    break;
                case Phase.MovingY:
                    if (UpInput) claw.y = Mathf.Min(claw.y + ClawSpeed * dt, 190);
                    else { phase = Phase.Dropping; anim = 0; AudioManager.PlayUI("power_on", 0.4f); }
                    break;
                case Phase.Dropping:
                    anim += dt;
                    // The drop lasts 0.9 s, then Grab runs exactly once before the return.
                    if (anim >= 0.9f) { Grab(); phase = Phase.Returning; anim = 0; }
                    break;
                case Phase.Returning:
                    // Returns at 336 px/s, and a carried plushie follows the claw both in data and
                    // on screen.
                    claw = Vector2.MoveTowards(claw, Home, 336 * dt);
                    if (carrying != null) { carrying.pos = claw; carrying.rt.anchoredPosition = claw; }
                    // Arrival means within 1 px of Home, since the squared distance is compared
                    // with 1.
                    if ((claw - Home).sqrMagnitude < 1f) Delivered();
                    break;
            }
            // d follows a sine from 0 up to 1 and back over the drop. At anim 0.45 the claw is
            // scaled to 0.7 and the shadow offset is zero, so the claw looks lowered.
            float d = phase == Phase.Dropping ? Mathf.Sin(Mathf.Clamp01(anim / 0.9f) * Mathf.PI) : 0f;
            clawRt.anchoredPosition = claw;
            clawRt.localScale = Vector3.one * (1f - 0.3f * d);
            shadowRt.anchoredPosition = claw + new Vector2(10, -10) * (1f - d);
            Refresh();
        }

        // TOP plushie under a point. The claw hits the one on TOP.
        Plush TopUnder(Vector2 p)
        {
            // Scans from the end of the list, so the plushie drawn last, the one on top, wins
            // where several overlap.
            for (int i = plushes.Count - 1; i >= 0; i--)
            {
                var q = plushes[i];
                if (q.gone) continue;
                // The point must be strictly inside the radius. Delivered plushies are skipped.
                if ((q.pos - p).magnitude < q.r) return q;
            }
            return null;
        }

        int Pinning()
        {
            int n = 0;
            // A plushie still being carried counts until Delivered marks it gone.
            foreach (var p in plushes) if (p.onMega && !p.gone) n++;
            return n;
        }

        void Grab()
        {
            var p = TopUnder(claw);
            // A miss still uses up the coin; the claw just returns empty.
            if (p == null)
            {
                statusText.text = "<color=#FFAA44>Nothing but air...</color>";
                return;
            }

            if (p.mega)
            {
                // While any pinning plushie remains, even a hit on the tag fails.
                if (Pinning() > 0)
                {
                    statusText.text = "<color=#FFAA44>MEGA ZORPY won't budge - he's pinned down by the plushies on top of him!</color>";
                    Wobble();
                    return;
                }
                // The tag is measured from his current centre, so the same offset used for drawing
                // applies here.
                if ((claw - (mega.pos + tagLocal)).magnitude > TagTolerance)
                {
                    statusText.text = "<color=#FFAA44>The claw slips off his fuzzy head... aim for the GOLD TAG!</color>";
                    Wobble();
                    return;
                }
                carrying = p;
                statusText.text = "<color=#7CFF8A>HOOKED THE TAG! Here he comes...</color>";
                AudioManager.PlayUI("zap", 0.6f);
                return;
            }

            // A little one: the claw has to come down near its centre.
            if ((claw - p.pos).magnitude > p.r * 0.65f)
            {
                statusText.text = "<color=#FFAA44>Clipped it... and it flopped back down. Centre the claw!</color>";
                Wobble();
                return;
            }
            carrying = p;
            // Brings the carried plushie to the top of the pit, then puts the claw back above it.
            p.rt.SetAsLastSibling();
            clawRt.SetAsLastSibling();
            statusText.text = p.onMega ? "<color=#7CFF8A>Got one off him!</color>"
                                       : "<color=#7CFF8A>A little prize! (Doesn't help with MEGA ZORPY though.)</color>";
            AudioManager.PlayUI("pickup", 0.5f);
        }

        /// <summary>
        /// Deny sound plus a short rumble pulse for every failed grab.
        /// </summary>
        void Wobble() { AudioManager.PlayUI("ui_deny", 0.4f); Rumble.Pulse(0.3f, 0.2f, 0.15f); }

        void Delivered()
        {
            // Snaps to Home exactly so the next pass starts from the same point.
            claw = Home;
            if (carrying != null)
            {
                carrying.gone = true;
                carrying.rt.gameObject.SetActive(false);
                // A win is checked before coins, so delivering him on the last coin still wins.
                // Refresh runs first so the hint clears under Done.
                if (carrying.mega) { won = true; phase = Phase.Done; Refresh(); Win("MEGA ZORPY is OURS! He drops into the prize door."); return; }
                carrying = null;
            }
            // Only checked after a pass has finished, so the last coin still gets a full pass.
            if (coins <= 0)
            {
                phase = Phase.Done;
                statusText.text = "<color=#FF6666>OUT OF COINS. The machine thanks you for your donation.</color>";
                Finish(false, false);
                return;
            }
            phase = Phase.Ready;
        }

        void Refresh()
        {
            // One 'o' per coin left and one '.' per coin spent; with 7 of 10 it reads "ooooooo...
            // (7)". Max keeps a negative count from throwing.
            coinText.text = "COINS: " + new string('o', Mathf.Max(0, coins)) + new string('.', Mathf.Max(0, maxCoins - coins)) + "  (" + coins + ")";
            int pinned = Pinning();
            hintText.text = phase switch
            {
                Phase.Ready => pinned > 0
                    ? $"{pinned} plush{(pinned > 1 ? "ies" : "y")} pinning him. HOLD right to start."
                    : "He's free! Hook the gold tag. HOLD right.",
                Phase.MovingX => "...let go to stop",
                Phase.WaitY => "Now HOLD up",
                Phase.MovingY => "...let go to DROP",
                Phase.Dropping => "DROP!",
                Phase.Returning => carrying != null ? "Bringing it home..." : "Returning...",
                _ => ""
            };
            // Pulses the tag on unscaled time, so it keeps pulsing even if the time scale is zero.
            if (tagRt) tagRt.localScale = Vector3.one * (1f + 0.15f * Mathf.Sin(Time.unscaledTime * 6f));
        }

        public override IEnumerator SolveForTest()
        {
            int guard = 0;
            // At most 12 passes, each aimed at one target.
            while (!won && phase != Phase.Done && guard++ < 12)
            {
                while (phase != Phase.Ready)
                {
                    if (phase == Phase.Done) yield break;
                    yield return null;
                }

                Plush top = null;
                // The last pinning plushie in the list is the one TopUnder returns first, so it is
                // the one that can be lifted.
                for (int i = plushes.Count - 1; i >= 0; i--) if (plushes[i].onMega && !plushes[i].gone) { top = plushes[i]; break; }

                // Aim at the topmost plushie still on him, nudged away from
                // any other one on him that is drawn over it. Once he is
                // free, aim at the tag.
                Vector2 target;
                if (top != null)
                {
                    target = top.pos;
                    foreach (var q in plushes)
                        if (q != top && q.onMega && !q.gone && plushes.IndexOf(q) > plushes.IndexOf(top))
                            target = top.pos + (top.pos - q.pos).normalized * top.r * .3f;
                }
                else target = mega.pos + tagLocal;

                solverRight = true;
                // Holds right until the claw is within 2 px of the target or at its 330 cap.
                while (claw.x < target.x - 2 && phase != Phase.Done)
                { yield return null; if (claw.x >= 329) break; }
                solverRight = false;
                // Two frames with nothing held let Tick see the release and enter WaitY before up
                // is pressed.
                yield return null; yield return null;
                solverUp = true;
                while (claw.y < target.y - 2 && phase != Phase.Done)
                { yield return null; if (claw.y >= 189) break; }
                solverUp = false;
                yield return null;
            }
            while (!won && phase != Phase.Done) yield return null;
        }
    }
}
