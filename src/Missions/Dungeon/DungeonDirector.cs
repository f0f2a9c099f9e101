/*
 * Runs one dungeon level: it gathers the rooms in index order, installs Handle as the arena event
 * handler and silences the alert manager until it is destroyed. Start waits for the local player,
 * sets up the laser and HUD, and starts the rating with the enemy count before marking the level
 * running. Handle turns each event into the matching enemy, attack, room or boss call, so peers
 * apply the same changes. Kinds 100 and up go to CustomEvent instead. A BossDefeated event also
 * plays a timed victory camera before the beam-up toast.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AlienGame.Boss;
using AlienGame.Core;
using AlienGame.Missions.Planets;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace AlienGame.Missions.Dungeon
{
    // One per level scene. Owns the room chain and event dispatch: every peer plays the
    // same mutations (enemy wakes, projectiles, boss state) from events.
    public class DungeonDirector : MonoBehaviour
    {
        public string levelCode = "1C";
        public string levelTitle = "Dungeon";
        public List<DungeonRoom> rooms = new List<DungeonRoom>();
        public DungeonBoss boss;
        [Tooltip("Give everyone the pistol as well, if they own it")]
        public bool allowPistol = true;

        public static DungeonDirector Instance { get; private set; }
        public bool Running { get; private set; }

        public DungeonRoom CurrentRoom
        {
            get
            {
                // Because Awake sorts rooms by index, this returns the first uncleared room in
                // order. Once all rooms are clear it stays on the last one, and it returns null
                // when there are no rooms.
                foreach (var r in rooms) if (r && !r.Cleared) return r;
                return rooms.Count > 0 ? rooms[rooms.Count - 1] : null;
            }
        }

        public int RoomsCleared
        {
            get
            {
                int n = 0;
                foreach (var r in rooms) if (r && r.Cleared) n++;
                return n;
            }
        }

        void Awake()
        {
            Instance = this;
            // Rooms are searched for only when the inspector list is empty. Nulls are then dropped
            // and the list is sorted by index, which CurrentRoom and the last-room check in
            // OnRoomCleared rely on.
            if (rooms.Count == 0) rooms.AddRange(FindObjectsByType<DungeonRoom>(FindObjectsSortMode.None));
            rooms.RemoveAll(r => !r);
            rooms.Sort((a, b) => a.index.CompareTo(b.index));
            if (!boss) boss = FindAnyObjectByType<DungeonBoss>();
            NetGame.ArenaEventHandler = Handle;
            AlertManagerSuppress(true);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            // Clears the handler only if it still points at this director's Handle, so a handler
            // installed by a newer director is left alone.
            if (NetGame.ArenaEventHandler == new Action<byte, Vector3, Vector3, int, float>(Handle))
                NetGame.ArenaEventHandler = null;
            CustomEvent = null;
            DungeonAttacks.ClearAll();
            AlertManagerSuppress(false);
        }

        // silence the alert manager while a dungeon is loaded
        static void AlertManagerSuppress(bool on)
        {
            AI.AlertManager.Suppressed = on;
        }

        IEnumerator Start()
        {
            float t = 0f;
            // Waits up to 15 s for the player controller, then up to 5 s for its PlayerHealth; if
            // no controller appears, Running never becomes true.
            while (PlayerController.Instance == null && t < 15f) { t += Time.deltaTime; yield return null; }
            var pc = PlayerController.Instance;
            if (!pc) yield break;
            t = 0f;
            while (!pc.GetComponent<PlayerHealth>() && t < 5f) { t += Time.deltaTime; yield return null; }
            BossArena.EnsureLaser(pc);
            DungeonHUD.Create(this);
            while (!InputFocus.PlayerHasFocus) yield return null;

            // Inactive enemies are counted too, so ones that a Summon event switches on later
            // still count toward the rating total.
            DungeonRating.Begin(FindObjectsByType<DungeonEnemy>(
                FindObjectsInactive.Include, FindObjectsSortMode.None).Length);
            Running = true;
            Toasts.All(levelCode + ": " + levelTitle.ToUpper() + ". Every door stays sealed until its room is clear.");
        }

        void Update()
        {
            if (!Running) return;
            DungeonRating.Hook(PlayerHealth.Local);
            // share our total with the party rating (written only on change)
            var me = Net.Net.LocalPlayer;
            // The 0.5 threshold keeps the networked value from being rewritten every frame for
            // tiny changes.
            if (me && me.IsSpawned && Mathf.Abs(me.DungeonDamage.Value
                    - DungeonRating.LocalDamageTaken) > 0.5f)
                me.DungeonDamage.Value = DungeonRating.LocalDamageTaken;
        }

        // ----- event dispatch -----
        // additional event kinds (100 and up) are handled here, the same way everywhere,
        // like the built-ins below
        public static Action<byte, Vector3, Vector3, int, float> CustomEvent;

        public void Handle(byte kind, Vector3 a, Vector3 b, int i, float f)
        {
            // Kinds from 100 up bypass the enum switch, so built-in kinds must stay below 100.
            if (kind >= 100) { CustomEvent?.Invoke(kind, a, b, i, f); return; }
            switch ((DungeonEvent)kind)
            {
                case DungeonEvent.EnemyWake:
                    Enemy(i)?.OnWake();
                    break;
                case DungeonEvent.EnemyHit:
                    Enemy(i)?.OnHit(a.x, a.y, a.z);
                    break;
                case DungeonEvent.EnemyDie:
                    Enemy(i)?.OnDie();
                    break;
                case DungeonEvent.Shot:
                    DungeonAttacks.Shot(a, b, (ShotStyle)i, f);
                    break;
                case DungeonEvent.Slam:
                    DungeonAttacks.Slam(a, f, b.x, b.y, (ShotStyle)i);
                    break;
                case DungeonEvent.Beam:
                    // Reverses the packing in DungeonBoss.Beam: integer / 16 drops the style, /
                    // 1000f turns milliseconds into seconds, and % 16 recovers the style.
                    DungeonAttacks.Beam(a, b, f, i / 16 / 1000f, (ShotStyle)(i % 16));
                    break;
                case DungeonEvent.RoomEngaged:
                    Room(i)?.OnEngaged();
                    break;
                case DungeonEvent.RoomCleared:
                    OnRoomCleared(Room(i));
                    break;
                case DungeonEvent.BossState:
                    if (boss) boss.ApplyState(a, b, i, f);
                    break;
                case DungeonEvent.BossDefeated:
                    if (boss) { boss.OnDefeatedEvent(); StartCoroutine(Victory()); }
                    break;
                case DungeonEvent.Summon:
                    var sd = Enemy(i);
                    // A summoned enemy may start inactive, so its object is switched on before
                    // OnWake.
                    if (sd && !sd.gameObject.activeSelf) sd.gameObject.SetActive(true);
                    sd?.OnWake();
                    break;
            }
        }

        static DungeonEnemy Enemy(int id)
        {
            // Looks up the network entity first; otherwise it matches damage id 100000 + id, so id
            // 7 finds the enemy whose DamageId is 100007.
            var e = NetEntity.Get(id);
            if (e) return e.GetComponent<DungeonEnemy>();
            // fall back to the built-in id mapping
            foreach (var x in FindObjectsByType<DungeonEnemy>(FindObjectsSortMode.None))
                if (x.DamageId == 100000 + id) return x;
            return null;
        }

        DungeonRoom Room(int index)
        {
            foreach (var r in rooms) if (r && r.index == index) return r;
            return null;
        }

        void OnRoomCleared(DungeonRoom r)
        {
            // The Cleared check makes a repeated RoomCleared event do nothing.
            if (!r || r.Cleared) return;
            r.OnCleared();
            // respawns come back to the newest cleared gate
            var env = PlanetEnvironment.Instance;
            // Each cleared room that has a checkpoint replaces the previous one, so respawns use
            // the latest.
            if (env && r.checkpoint) env.forcedCheckpoint = r.checkpoint;
            // The last room in index order gets no stinger or toast.
            if (r != rooms[rooms.Count - 1])
            {
                Audio.AudioManager.PlayStinger("stinger_objective", 0.8f);
                PlayerHUD.Instance?.ShowToast(r.roomName.ToUpper() + " CLEARED! The way ahead is open.");
            }
        }

        IEnumerator Victory()
        {
            // The boss is down - zoom in for a moment before the beam-up prompt.
            if (!boss) yield break;
            // Recorded before the first yield, so the trophy is stored before the cinematic
            // begins.
            if (!string.IsNullOrEmpty(boss.trophyId)) Hub.Trophies.Record(boss.trophyId, boss.bossName + " (defeated)");
            var pc = PlayerController.Instance;
            Camera mainCam = pc ? pc.mainCamera : Camera.main;
            // Input focus and the HUD are taken for the cinematic and handed back in the finally
            // block.
            InputFocus.Push(this, true);
            PlayerHUD.Instance?.SetHidden(true);
            var camGo = new GameObject("DungeonVictoryCam");
            var cam = camGo.AddComponent<Camera>();
            cam.fieldOfView = 55f;
            cam.nearClipPlane = 0.2f;
            cam.farClipPlane = 800f;
            // Depth 20 draws this camera above the main one, which is also disabled for the
            // sequence.
            cam.depth = 20f;
            cam.GetUniversalAdditionalCameraData().renderPostProcessing = true;
            if (mainCam) mainCam.enabled = false;

            Vector3 focus = boss.transform.position + Vector3.up * 3f;
            Vector3 start = mainCam ? mainCam.transform.position : focus + new Vector3(0, 3, -12);
            Time.timeScale = 0.35f;     // bullet time on the killing blow
            var card = TitleCard.Show(levelCode + " BOSS DEFEATED", boss.bossName.ToUpper(),
                string.IsNullOrEmpty(boss.bossTitle) ? "" : boss.bossTitle);
            Audio.AudioManager.PlayStinger("stinger_victory", 1f);
            float t = 0f;
            try
            {
                while (t < 4.2f)
                {
                    // Unscaled time keeps the 4.2 s orbit in real seconds; slow motion ends after
                    // 2 of them.
                    t += Time.unscaledDeltaTime;        // bullet time must not stretch the beat
                    if (t > 2f) Time.timeScale = 1f;
                    // Orbits from -40° to 70° around the focus at radius 14 and 3 units up,
                    // blending in from the previous camera position over the first 0.8 s.
                    float a = Mathf.Lerp(-40f, 70f, t / 4.2f) * Mathf.Deg2Rad;
                    Vector3 offs = new Vector3(Mathf.Sin(a) * 14f, 3f, -Mathf.Cos(a) * 14f);
                    camGo.transform.position = Vector3.Lerp(start, focus + offs,
                        Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, t / 0.8f)));
                    camGo.transform.LookAt(focus);
                    yield return null;
                }
            }
            finally
            {
                // Restores time scale, the main camera, the HUD and input focus once the orbit
                // ends or the iterator is disposed.
                Time.timeScale = 1f;
                if (card) card.Hide();
                Destroy(camGo);
                if (mainCam) mainCam.enabled = true;
                PlayerHUD.Instance?.SetHidden(false);
                InputFocus.Pop(this);
            }
            PlayerHUD.Instance?.ShowToast("Boss down! Head for the beam-up point.");
        }
    }
}
