/*
 * Builds a screen-space HUD in code and refreshes it each frame from a director it is handed.
 * Create must be the entry point, because it sets the director and runs Build before Update first
 * needs the canvas. Update gates the whole canvas on mission state and input focus. It then
 * rewrites the room and objective text a few times per second. On every frame it raycasts from the
 * camera to fill an enemy health bar. Finally it shows a separate boss bar, with a phase label and
 * a vulnerability colour, while the director's boss is active and alive.
 */
using UnityEngine;
using UnityEngine.UI;
using AlienGame.Core;
using AlienGame.Player;
using AlienGame.Weapons;
using AlienGame.UI;

namespace AlienGame.Missions.Dungeon
{
    /// <summary>
    /// Dungeon Corps runner HUD: current room + objective line, the boss's health bar
    /// (with a different colour while it can be hurt), and the health bar of whatever
    /// enemy you're looking at. Built in code under a "DungeonHUD" object.
    /// </summary>
    public class DungeonHUD : MonoBehaviour
    {
        /// <summary>
        /// Assigned only by Create; while it is null, Update toggles the canvas and does nothing
        /// else.
        /// </summary>
        DungeonDirector dir;
        Canvas canvas;
        Text roomLine, statusLine;
        Text targetName, bossName;
        Image targetFill, bossFill;
        GameObject targetBar, bossBar;
        /// <summary>
        /// Counts down between text refreshes so that string formatting doesn't run every frame.
        /// </summary>
        float textTimer;

        public static DungeonHUD Create(DungeonDirector d)
        {
            var go = new GameObject("DungeonHUD");
            var h = go.AddComponent<DungeonHUD>();
            // Parenting under the director ties this HUD's lifetime to the director's object.
            h.transform.SetParent(d.transform, false);
            h.dir = d;
            h.Build();
            return h;
        }

        void Build()
        {
            canvas = UIFactory.CreateCanvas("DungeonCanvas", sortingOrder: 7, transform);

            // Top strip: level + room name, objective underneath.
            var strip = UIFactory.Image("RoomBg", canvas.transform, new Color(0.03f, 0.04f, 0.08f, 0.7f),
                UIFactory.RoundSprite, raycast: true);
            UIFactory.Place(strip.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -16), new Vector2(560, 70),
                new Vector2(0.5f, 1f));
            // Cleared after creation so that the background strip doesn't catch pointer input.
            strip.raycastTarget = false;
            roomLine = UIFactory.Text("Room", strip.transform, "", 26, TextAnchor.UpperCenter, UIFactory.AlienCyan);
            roomLine.fontStyle = FontStyle.Bold;
            UIFactory.Place(roomLine.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -6), new Vector2(560, 32),
                new Vector2(0.5f, 1f));
            statusLine = UIFactory.Text("Status", strip.transform, "", 20, TextAnchor.LowerCenter,
                new Color(1f, 1f, 1f, 0.85f));
            UIFactory.Place(statusLine.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 6), new Vector2(560, 26),
                new Vector2(0.5f, 0f));

            // Target health bar (enemies you look at).
            targetBar = new GameObject("TargetBar", typeof(RectTransform));
            targetBar.transform.SetParent(canvas.transform, false);
            // Placed 70 units above screen centre, just over the crosshair area.
            UIFactory.Place((RectTransform)targetBar.transform, new Vector2(0.5f, 0.5f), new Vector2(0, 70),
                new Vector2(240, 40));
            targetName = UIFactory.Text("Name", targetBar.transform, "", 18, TextAnchor.UpperCenter, Color.white);
            UIFactory.Place(targetName.rectTransform, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(240, 22),
                new Vector2(0.5f, 1f));
            var tb = UIFactory.Image("Bg", targetBar.transform, new Color(0f, 0f, 0f, 0.6f));
            UIFactory.Place(tb.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 4), new Vector2(200, 10),
                new Vector2(0.5f, 0f));
            targetFill = UIFactory.Image("Fill", tb.transform, new Color(1f, 0.35f, 0.3f));
            // The fill stretches across its background with a 1-unit inset; Update then narrows
            // anchorMax.x to the health fraction.
            targetFill.rectTransform.anchorMin = Vector2.zero;
            targetFill.rectTransform.anchorMax = Vector2.one;
            targetFill.rectTransform.offsetMin = new Vector2(1, 1);
            targetFill.rectTransform.offsetMax = new Vector2(-1, -1);

            // Boss health bar (top, only while the boss lives).
            bossBar = new GameObject("BossBar", typeof(RectTransform));
            bossBar.transform.SetParent(canvas.transform, false);
            UIFactory.Place((RectTransform)bossBar.transform, new Vector2(0.5f, 1f), new Vector2(0, -100),
                new Vector2(900, 60), new Vector2(0.5f, 1f));
            bossName = UIFactory.Text("BossName", bossBar.transform, "", 26, TextAnchor.UpperCenter,
                new Color(1f, 0.55f, 0.45f));
            bossName.fontStyle = FontStyle.Bold;
            UIFactory.Place(bossName.rectTransform, new Vector2(0.5f, 1f), Vector2.zero, new Vector2(900, 30),
                new Vector2(0.5f, 1f));
            var bb = UIFactory.Image("Bg", bossBar.transform, new Color(0f, 0f, 0f, 0.7f), UIFactory.RoundSprite,
                raycast: true);
            UIFactory.Place(bb.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 2), new Vector2(860, 22),
                new Vector2(0.5f, 0f));
            // Inset by 3 units on each side; anchors and width work the same way as the target
            // fill.
            bossFill = UIFactory.Image("Fill", bb.transform, new Color(1f, 0.3f, 0.25f));
            bossFill.rectTransform.anchorMin = Vector2.zero;
            bossFill.rectTransform.anchorMax = Vector2.one;
            bossFill.rectTransform.offsetMin = new Vector2(3, 3);
            bossFill.rectTransform.offsetMax = new Vector2(-3, -3);
        }

        static bool Running(MissionController mc) => mc.Ended == false;

        void Update()
        {
            // Hide everything once the run ends (final ratings screen).
            var mc = MissionController.Instance;
            // The canvas is hidden after the run ends or while the player lacks input focus, and
            // stays visible if there is no MissionController.
            canvas.enabled = (!mc || !mc.Ended) && InputFocus.PlayerHasFocus;
            if (!dir)
                return;

            // Room / objective text (cheap refresh, not every frame).
            textTimer -= Time.unscaledDeltaTime;
            // Unscaled time keeps the four-per-second refresh going when timeScale is zero.
            if (textTimer <= 0f)
            {
                textTimer = 0.25f;
                var room = dir.CurrentRoom;
                int total = dir.rooms.Count;
                // The room shown is RoomsCleared + 1, capped at the total; with 5 rooms all
                // cleared that gives 6, capped to "ROOM 5/5".
                string rl = room
                    ? $"{dir.levelCode}  -  ROOM {Mathf.Min(total, dir.RoomsCleared + 1)}/{total}: {room.roomName.ToUpper()}"
                    : dir.levelTitle.ToUpper();
                string st = room ? (room.Cleared ? "All clear - beam up!" : room.Status) : "";
                // The elapsed and par timer is appended as a rich-text colour span only while the
                // mission is still running.
                if (mc && Running(mc))
                    st += $"   <color=#9fe8ff>{PauseMenu.FormatTime(mc.ElapsedTime)} / par {PauseMenu.FormatTime(DungeonRating.ParSeconds(dir))}</color>";
                // Assigning only on change avoids rebuilding the text mesh when nothing differs.
                if (roomLine.text != rl)
                    roomLine.text = rl;
                if (statusLine.text != st)
                    statusLine.text = st;
            }

            // Target bar: raycast to whatever you're aiming at.
            IHealthDisplay target = null;
            var cam = PlayerController.Instance ? PlayerController.Instance.mainCamera : Camera.main;
            // Casts 80 units along the camera's forward axis, ignores triggers and excludes layers
            // 8, 10, 12 and 14; GetComponentInParent lets a hit on a child collider resolve to its
            // owner.
            if (cam && Physics.Raycast(cam.transform.position, cam.transform.forward, out var hit, 80f,
                    ~((1 << 8) | (1 << 10) | (1 << 12) | (1 << 14)), QueryTriggerInteraction.Ignore))
                target = hit.collider.GetComponentInParent<IHealthDisplay>();
            // The boss is left out here because it has its own bar below.
            bool showTarget = target != null && target.ShowHealth && !(target is DungeonBoss);
            targetBar.SetActive(showTarget);
            if (showTarget)
            {
                targetName.text = target.HealthName;
                // The 0.001 floor keeps anchorMax.x above anchorMin.x, so a dead target leaves a
                // sliver instead of a collapsed rect; a fraction of 0.4 fills the left 40% less
                // the insets.
                targetFill.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, target.HealthFraction), 1f);
            }

            // Boss bar.
            var boss = dir.boss;
            bool showBoss = boss && boss.Active && !boss.Dead;
            bossBar.SetActive(showBoss);
            if (showBoss)
            {
                bossName.text = boss.bossName.ToUpper() +
                                (boss.Phase > 1 ? $"   -   PHASE {boss.Phase}" : "");
                bossFill.rectTransform.anchorMax = new Vector2(Mathf.Max(0.001f, boss.HealthFraction), 1f);
                // The fill turns yellow while the boss is vulnerable and stays red otherwise.
                bossFill.color = boss.Vulnerable ? new Color(1f, 0.85f, 0.3f) : new Color(1f, 0.3f, 0.25f);
            }
        }
    }
}
