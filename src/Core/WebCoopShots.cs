/*
 * Generates marketing-style screenshots of co-op play when the game is started with
 * -web-coop-shots followed by an output folder. A persistent object is created after the first
 * scene loads; its Start coroutine points saves and a log file into that folder and resets
 * progress. It then loads the endless mission and the Moon mission in turn, waiting real time for
 * each to be playable. In each mission it freezes time, hides the real player, and spawns five
 * dressed and posed alien figures with beams, name tags and speaking icons. Two camera views are
 * captured per mission, each in standard and ultra graphics, before the game quits.
 */
using System.Collections;
using System.IO;
using System.Linq;
using AlienGame.AI;
using AlienGame.Boss;
using AlienGame.Minigames;
using AlienGame.Missions;
using AlienGame.Missions.Endless;
using AlienGame.Net;
using AlienGame.Save;
using AlienGame.Visuals;
using AlienGame.Weapons;
using AlienGame.Player;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace AlienGame.Core
{
    /// <summary>
    /// Staged multiplayer-feature captures. Dresses each alien's face/hat/gadget and stages
    /// co-op scenes in the live worlds: joint specimen examination, a rescued player running
    /// back, a drop-in teammate, the Overlord fight, and name tags with speaking icons.
    /// Every view is rendered with standard and ultra graphics.
    /// Dormant unless launched with -web-coop-shots &lt;dir&gt;.
    /// </summary>
    public class WebCoopShots : MonoBehaviour
    {
        /// <summary>
        /// Capture size in pixels, used for the off-screen render texture and therefore for every
        /// saved PNG.
        /// </summary>
        private const int W = 1920, H = 1080;
        /// <summary>
        /// Tag labels, picked by position in each stage's list of spawned figures rather than by
        /// which Crew look a figure wears.
        /// </summary>
        private static readonly string[] Names = { "Zorp", "Glorbo", "Xyla", "Quix", "Blip" };
        /// <summary>
        /// Five preset looks indexed 0–4; an empty string leaves that slot undressed, and skin
        /// indexes Cosmetics.SkinColors after clamping in Alien.
        /// </summary>
        private static readonly Look[] Crew =
        {
            new Look { outfit = "", face = "happy", hat = "propeller_cap", glasses = "", skin = 0, gadget = "tractor" },
            new Look { outfit = "rockstar", face = "star_eyes", hat = "cowboy_hat", glasses = "shades", skin = 6, gadget = "stun" },
            new Look { outfit = "galaxy", face = "", hat = "wizard_hat", glasses = "heart_glasses", skin = 14, gadget = "hypno" },
            new Look { outfit = "knight", face = "three_eyes", hat = "crown", glasses = "", skin = 22, gadget = "gravity" },
            new Look { outfit = "hotdog", face = "googly", hat = "", glasses = "3d_glasses", skin = 33, gadget = "laser" }
        };

        /// <summary>
        /// Cosmetic choice for one figure: outfit, face, hat, glasses and gadget are item ids, and
        /// skin is an index into the skin colour table.
        /// </summary>
        private struct Look { public string outfit, face, hat, glasses, gadget; public int skin; }
        /// <summary>
        /// Result of spawning a figure: its root, and the point that beams start from (the root
        /// itself when the gadget gives no muzzle).
        /// </summary>
        private struct Spawned { public Transform root, muzzle; }

        /// <summary>
        /// Absolute output folder, set by Init before Start runs. Inside Endless a local variable
        /// with the same name holds the EndlessDirector and hides this field.
        /// </summary>
        private string dir;
        /// <summary>
        /// Created in Start; until then Log only writes to the Unity console.
        /// </summary>
        private System.IO.StreamWriter log;

        /// <summary>
        /// Runs once after the first scene loads, so the capture object exists before any mission
        /// is started.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            string[] args = System.Environment.GetCommandLineArgs();
            int i = System.Array.IndexOf(args, "-web-coop-shots");
            // Does nothing without the flag or when the flag is the last argument, e.g.
            // "-web-coop-shots out" gives dir = full path of "out".
            if (i < 0 || i + 1 >= args.Length) return;
            var go = new GameObject("[WebCoopShots]");
            Object.DontDestroyOnLoad(go);
            // Start runs on a later frame than AddComponent, so dir is already set by the time
            // Start uses it.
            go.AddComponent<WebCoopShots>().dir = Path.GetFullPath(args[i + 1]);
        }

        private void Log(string s)
        {
            // Real time with one decimal, since game time is frozen at zero during staging.
            log?.WriteLine($"[{Time.realtimeSinceStartup:0.0}] {s}");
            // Debug.Log raises logMessageReceived with LogType.Log, which the handler in Start
            // ignores, so logging does not loop back into itself.
            Debug.Log("[WebCoopShots] " + s);
        }

        private IEnumerator Start()
        {
            // Creates the folder (and any parents) before the log file and PNGs are written into
            // it.
            Directory.CreateDirectory(dir);
            log = new StreamWriter(Path.Combine(dir, "web_coop_log.txt")) { AutoFlush = true };
            // Only exceptions are copied into the file log, with their stack traces.
            Application.logMessageReceived += (m, st, t) => { if (t == LogType.Exception) Log("EXC " + m + "\n" + st); };
            // Real-time wait, so it still passes if the time scale is zero.
            yield return new WaitForSecondsRealtime(1.5f);

            // Saves go into the output folder, so resetting progress below works on a save there.
            SaveSystem.Directory = Path.Combine(dir, "save");
            GameManager gm = GameManager.Instance;
            gm.ResetProgress();
            gm.Save.GetRecord(MissionCatalog.Detroit.id, true).completed = true;   // Moon ready to open
            // Weapons unlocked for the session; the figures' gadgets are attached directly in
            // Alien and do not depend on this.
            foreach (string w in new[] { "tractor", "stun", "hypno" }) gm.Save.UnlockWeapon(w);
            gm.Save.settings.showFps = false;
            gm.Save.settings.missionGuides = false;
            gm.Save.settings.masterVolume = 0f;
            // Lists how many cosmetic items exist per slot plus the number of skin colours, so
            // Crew looks can be checked against what exists.
            Log("wardrobe: " + string.Join(", ", Cosmetics.Items.GroupBy(it => it.slot).Select(g => $"{g.Key} {g.Count()}")) + $", skins {Cosmetics.SkinColors.Length}");

            Log("StartSinglePlayer -> " + NetBootstrap.StartSinglePlayer());

            // The two stages run strictly in order; each one loads its own mission first.
            yield return Endless();
            yield return Moon();

            Log("DONE");
            // Short pause so the final log lines are written before the application exits.
            yield return new WaitForSecondsRealtime(0.3f);
            Application.Quit();
        }

        private IEnumerator LoadMission(MissionInfo m)
        {
            // Undoes any frozen time scale so the game can run its transition normally.
            Time.timeScale = 1f;
            GameManager gm = GameManager.Instance;
            // All four waits below measure from this one start time, so 30, 60, 70 and 90 seconds
            // are overall deadlines, not separate per-step timeouts.
            float t0 = Time.realtimeSinceStartup;
            while (gm.IsTransitioning && Time.realtimeSinceStartup - t0 < 30f) yield return null;
            gm.StartMission(m);
            // Waits until the target scene is active and no transition is running, giving up at 60
            // seconds.
            while (SceneManager.GetActiveScene().name != m.sceneName || gm.IsTransitioning)
            {
                if (Time.realtimeSinceStartup - t0 >= 60f) break;
                yield return null;
            }
            // After a timeout the coroutine continues anyway; this log line shows the requested
            // scene next to the actual active scene, so a mismatch is visible.
            while (!PlayerController.Instance) { if (Time.realtimeSinceStartup - t0 >= 70f) break; yield return null; }
            while (!InputFocus.PlayerHasFocus && Time.realtimeSinceStartup - t0 < 90f) yield return null;
            Log("loaded " + m.sceneName + ": " + SceneManager.GetActiveScene().name);
        }

        // ---------- mission 1 ----------

        private IEnumerator Endless()
        {
            yield return LoadMission(MissionCatalog.Endless);
            // Re-read every frame while waiting, because the director may only exist once the
            // scene has finished setting up.
            EndlessDirector dir = EndlessDirector.Instance;
            float t0 = Time.realtimeSinceStartup;
            while ((!dir || !dir.Seeded) && Time.realtimeSinceStartup - t0 < 20f) { dir = EndlessDirector.Instance; yield return null; }
            if (!dir) { Log("no EndlessDirector"); yield break; }
            PlayerController pc = PlayerController.Instance;
            t0 = Time.realtimeSinceStartup;
            // Waits up to 70 seconds for at least two active officers, so one can be moved into
            // the shot.
            while ((!PoliceSquad.Instance || PoliceSquad.Instance.Officers.Count(o => o && o.isActiveAndEnabled) < 2)
                   && Time.realtimeSinceStartup - t0 < 70f) yield return null;
            Log("officers: " + (PoliceSquad.Instance ? PoliceSquad.Instance.Officers.Count : 0));

            // Freezes game time so AI and physics do not move the staged scene; the later waits
            // are frame-based or use real time and still advance.
            Time.timeScale = 0f;
            HidePlayer(pc);

            // pick a cell with a specimen; stage around its station
            var here = EndlessDirector.CellOf(pc.transform.position);
            // Tries the player's cell, then its right, up, left and down neighbours. If none has
            // both a station and a specimen, FirstOrDefault gives cell (0,0).
            var cell = new[] { here, here + Vector2Int.right, here + Vector2Int.up, here + Vector2Int.left, here + Vector2Int.down }
                .FirstOrDefault(c => dir.StationIn(c) && dir.SpecimensIn(c).Any());
            MinigameStation station = dir.StationIn(cell);
            // Cells are 20 units apart, e.g. cell (2,-1) gives center (40,0,-20).
            Vector3 center = new Vector3(cell.x * 20f, 0f, cell.y * 20f);
            // Without a station, the guard spot falls back to a point 4 units along x and z from
            // the cell center.
            Vector3 sp = station ? station.transform.position : center + new Vector3(4f, 0, 4f);
            // aim is the flat direction from the center to the station, and side is perpendicular
            // to it: for aim (0,0,1), Cross(up, aim) gives side (1,0,0).
            Vector3 aim = Flat(sp - center);
            Vector3 side = Vector3.Cross(Vector3.up, aim);
            var staged = new System.Collections.Generic.List<GameObject>();

            // guard typing at the station
            var guard = Alien(sp - aim * 1f, sp, Crew[2], 2);
            PoseTyping(guard.root);
            staged.Add(guard.root.gameObject);
            // a police officer under fire from a teammate
            NPCBrain cop = PoliceSquad.Instance
                ? PoliceSquad.Instance.Officers.FirstOrDefault(o => o && o.isActiveAndEnabled) : null;
            Vector3 copPos = center - aim * 1.5f + side * 3.8f;
            // The cop is moved to the side of the room and turned to face the center.
            if (cop) { cop.transform.position = copPos; cop.transform.rotation = Quaternion.LookRotation(Flat(center - copPos)); }
            var trooper = Alien(center - aim * 2.5f - side * 0.5f, copPos, Crew[1], 1);
            PoseAim(trooper, false);
            // HDR colour above 1 so the beam glows; Beam aims at chest height on the cop.
            Beam(trooper.muzzle, copPos + Vector3.up * 1.2f, new Color(0.5f, 1.6f, 2f, 0.7f), 0.08f);
            staged.Add(trooper.root.gameObject);
            // The exclamation mark floats 2.4 units above the cop's feet.
            Mark(copPos + Vector3.up * 2.4f, "!", new Color(1f, 0.25f, 0.2f));

            // a teammate dropping in beside the player
            var diver = Alien(center + side * 1.5f + Vector3.up * 0.9f, center - aim * 6f, Crew[3], 3);
            PoseJump(diver.root);
            staged.Add(diver.root.gameObject);
            // a rescued player running back toward the ship
            var runner = Alien(center - side * 3.5f - aim * 2.5f, center - side * 10f - aim * 4f, Crew[4], 4);
            PoseRun(runner.root);
            staged.Add(runner.root.gameObject);

            // another player's abductable, being examined
            Abductable sample = dir.SpecimensIn(cell).FirstOrDefault(a => a);
            // exam is the spot the specimen is shown at, and focus starts 1.7 units above it.
            Vector3 exam = center + side * 4.5f + aim * 2.5f, focus = exam + Vector3.up * 1.7f;
            if (sample)
            {
                // The real specimen is hidden and rebuilt as a plain mesh copy, so only visuals
                // are staged.
                sample.gameObject.SetActive(false);
                var clone = new GameObject("WebSpecimen");
                foreach (MeshFilter mf in sample.GetComponentsInChildren<MeshFilter>(true))
                {
                    MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                    if (!mr) continue;
                    var part = new GameObject(mf.name);
                    part.transform.SetParent(clone.transform, false);
                    // Each copied part keeps its position and rotation relative to the specimen
                    // root. Using the world scale as local scale under an unscaled clone keeps
                    // each part's size.
                    part.transform.localPosition = sample.transform.InverseTransformPoint(mf.transform.position);
                    part.transform.localRotation = Quaternion.Inverse(sample.transform.rotation) * mf.transform.rotation;
                    part.transform.localScale = mf.transform.lossyScale;
                    part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    part.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                }
                clone.transform.position = focus;
                // Fixed tilt so the copy looks lifted and turning in the beam.
                clone.transform.rotation = Quaternion.Euler(15f, 40f, 20f);
                staged.Add(clone);
                // Starts from a zero-size box at the old focus and grows it over every part, so
                // focus moves to the visual middle of the copy.
                var bounds = new Bounds(focus, Vector3.zero);
                foreach (Renderer r in clone.GetComponentsInChildren<Renderer>()) bounds.Encapsulate(r.bounds);
                focus = bounds.center;
            }
            Log("specimen: " + (sample ? sample.name + " at " + focus : "none"));
            var examiner = Alien(exam - side * 3.4f - aim * 1.2f, focus, Crew[0], 0);
            PoseAim(examiner, true);
            Beam(examiner.muzzle, focus, new Color(0.4f, 2f, 0.9f, 0.6f), 0.45f);
            // Inserting at index 4 keeps the five figures in slots 0–4, ahead of the specimen copy
            // when there is one. Names then go guard Zorp, trooper Glorbo, diver Xyla, runner
            // Quix, examiner Blip.
            staged.Insert(4, examiner.root.gameObject);

            Vector3 c1 = center - aim * 7.5f + side * 1.5f + Vector3.up * 2.2f;
            Vector3 c2 = center - aim * 7f - side * 6.5f + Vector3.up * 4.8f;
            // Trooper and runner get speaking icons; tags are first faced toward camera c1.
            for (int i = 0; i < 5; i++) Tag(staged[i].transform, Names[i], c1, i == 1 || i == 3);
            for (int i = 0; i < 5; i++)
            {
                // Transform.Find only checks direct children, which finds the tag made by Tag. Odd
                // slots are raised 0.35 so neighbouring labels don't overlap.
                Transform mic = staged[i].transform.Find("NameTag");
                if (mic) mic.localPosition += Vector3.up * (i % 2) * 0.35f;
            }

            // Four images: coop_infinite_room and coop_infinite_high, each with _std and _ultra.
            yield return Render(("coop_infinite_room", c1, center + aim * 1.5f + Vector3.up * 1f),
                               ("coop_infinite_high", c2, center + side * 1f + Vector3.up * 0.6f));
            // Only listed objects are destroyed here; beams, glow lights and the mark are not in
            // the list.
            foreach (GameObject g in staged) Destroy(g);
            Time.timeScale = 1f;
        }

        // ---------- mission 2 ----------

        private IEnumerator Moon()
        {
            yield return LoadMission(MissionCatalog.Moon);
            OverlordBoss boss = Object.FindAnyObjectByType<OverlordBoss>();
            if (!boss) { Log("no boss"); yield break; }
            float t0 = Time.realtimeSinceStartup;
            while (!boss.CanTakeDamage && Time.realtimeSinceStartup - t0 < 40f) yield return null;
            t0 = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - t0 < 4f) yield return null;
            Log($"boss fighting={boss.CanTakeDamage} at {boss.transform.position}");

            Time.timeScale = 0f;
            PlayerController pc = PlayerController.Instance;
            HidePlayer(pc);

            Vector3 bp = boss.transform.position;
            // Uses the arena center if the boss has one; otherwise the boss position at height
            // zero.
            Vector3 center = boss.arenaCenter ? boss.arenaCenter.position : new Vector3(bp.x, 0, bp.z);
            Vector3 floor = new Vector3(bp.x, center.y, bp.z);
            // back points flat from the boss toward the hidden player, so the crew is staged on
            // the player's side of the arena.
            Vector3 back = Flat(pc.transform.position - floor);
            if (back.sqrMagnitude < 0.01f) back = Vector3.back;
            Vector3 side = Vector3.Cross(Vector3.up, back);
            // The crew gathers 9 units from the boss, on the player's side.
            Vector3 aim = floor + back * 9f;
            // Every firing figure and beam targets half a unit above the boss pivot.
            Vector3 focus = bp + Vector3.up * 0.5f;

            var staged = new System.Collections.Generic.List<GameObject>();
            var ally1 = Alien(aim - side * 3f, focus, Crew[4], 4);
            PoseAim(ally1, true);
            Beam(ally1.muzzle, focus, new Color(2.4f, 0.35f, 0.25f, 0.8f), 0.07f);
            staged.Add(ally1.root.gameObject);
            var ally2 = Alien(aim + side * 2.5f + back * 1f, focus, Crew[1], 1);
            PoseAim(ally2, true);
            Beam(ally2.muzzle, focus, new Color(0.5f, 1.6f, 2f, 0.7f), 0.08f);
            staged.Add(ally2.root.gameObject);
            var ally3 = Alien(aim - side * 1.2f + back * 1.5f + Vector3.up * 1.3f, focus, Crew[3], 3);
            PoseJump(ally3.root);
            staged.Add(ally3.root.gameObject);
            var ally4 = Alien(aim - side * 3.8f + back * 3f, aim - side * 12f - back * 3f, Crew[2], 2);
            PoseRun(ally4.root);
            staged.Add(ally4.root.gameObject);
            var ally5 = Alien(aim + side * 4.5f + back * 2.5f, aim + side * 10f - back * 2f, Crew[0], 0);
            PoseRun(ally5.root);
            staged.Add(ally5.root.gameObject);

            Vector3 c1 = aim + back * 6.5f + side * 2.5f + Vector3.up * 1.8f;
            Vector3 c2 = aim - side * 9f + back * 3f + Vector3.up * 1.4f;
            // (i + 4) % 5 shifts the names by one: slot 0 gets Blip, 1 Zorp, 2 Glorbo, 3 Xyla, 4
            // Quix. Slots 0 and 2 get speaking icons.
            for (int i = 0; i < 5; i++) Tag(staged[i].transform, Names[(i + 4) % 5], c1, i == 0 || i == 2);
            for (int i = 0; i < 5; i++)
            {
                Transform mic = staged[i].transform.Find("NameTag");
                if (mic) mic.localPosition += Vector3.up * (i % 2) * 0.35f;
            }

            // Both views look at points between the crew and the boss, 55% and 45% of the way
            // toward the boss.
            yield return Render(("coop_boss_moon", c1, Vector3.Lerp(aim, bp, 0.55f) + Vector3.up * 1f),
                               ("coop_boss_moon_side", c2, Vector3.Lerp(aim, bp, 0.45f) + Vector3.up * 1.5f));
            foreach (GameObject g in staged) Destroy(g);
            Time.timeScale = 1f;
        }

        // ---------- rendering ----------

        private IEnumerator Render(params (string name, Vector3 pos, Vector3 lookAt)[] views)
        {
            GameSettings s = GameManager.Instance.Save.settings;
            Camera src = Camera.main;
            var go = new GameObject("WebCoopCam");
            var cam = go.AddComponent<Camera>();
            // Copies the game camera's settings if one exists; field of view and clip planes are
            // then fixed so every shot uses the same framing.
            if (src) cam.CopyFrom(src);
            cam.fieldOfView = 60f;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 1000f;
            var urp = cam.GetUniversalAdditionalCameraData();
            urp.renderPostProcessing = true;
            urp.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
            urp.renderShadows = true;
            var disabled = new System.Collections.Generic.List<Camera>();
            // Turns off every other enabled camera that draws to the screen, and remembers them so
            // they can be turned back on afterwards.
            foreach (Camera c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                if (c != cam && c.enabled && c.targetTexture == null) { c.enabled = false; disabled.Add(c); }
            // 24-bit depth buffer and 4x MSAA, on top of the SMAA set above.
            var rt = new RenderTexture(W, H, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
            cam.targetTexture = rt;
            // Other game cameras are disabled, so Camera.main lookups during the shots find this
            // camera.
            go.tag = "MainCamera";

            foreach ((string name, Vector3 pos, Vector3 lookAt) in views)
            {
                go.transform.position = pos;
                go.transform.LookAt(lookAt);
                // Signs, tags, marks and mic icons are turned toward each view's camera position.
                // LookRotation(position - camera) points their forward axis away from the viewer,
                // so text reads the right way round.
                foreach (WorldSigns sign in Object.FindObjectsByType<WorldSigns>(FindObjectsSortMode.None)) sign.Orient(pos);
                foreach (TextMesh tm in Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.None))
                    if (tm.name == "NameTag" || tm.name.StartsWith("Mark_"))
                        tm.transform.rotation = Quaternion.LookRotation(tm.transform.position - pos);
                foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                    if (t.name == "Mic" && t.parent && t.parent.GetComponent<SpeakingIcon>())
                        t.rotation = Quaternion.LookRotation(t.position - pos);

                // Mode 0 is standard and mode 1 turns on both realistic lighting and ultra
                // graphics; each view is shot in both.
                for (int mode = 0; mode < 2; mode++)
                {
                    s.realisticLighting = mode == 1;
                    s.ultraGraphics = mode == 1;
                    GameManager.Instance.ApplySettings();
                    // Waits one frame for the applied settings to take effect before rendering.
                    yield return null;
                    if (mode == 1) { UltraGraphics.WarmUp(pos); yield return null; }
                    // Twenty render-and-wait frames before the captured render, so anything that
                    // settles over frames has time to do so.
                    for (int i = 0; i < 20; i++) { cam.Render(); yield return null; }
                    cam.Render();
                    // For example, "coop_boss_moon" in ultra mode is saved as
                    // coop_boss_moon_ultra.png.
                    SavePng(rt, Path.Combine(dir, name + (mode == 1 ? "_ultra" : "_std") + ".png"));
                    Log("SHOT " + name + (mode == 1 ? " ultra" : " std"));
                }
            }
            // Both graphics flags end off, whatever they were before the shots.
            s.realisticLighting = false;
            s.ultraGraphics = false;
            GameManager.Instance.ApplySettings();
            // The camera is detached from the texture before the texture is destroyed.
            cam.targetTexture = null;
            Destroy(rt);
            Destroy(go);
            foreach (Camera c in disabled) if (c) c.enabled = true;
        }

        private static void SavePng(RenderTexture rt, string file)
        {
            // ReadPixels reads from the active render texture, so rt is made active for the read
            // and the previous one is restored afterwards.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;
            // RGB24 drops alpha, so the PNG is opaque.
            var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            File.WriteAllBytes(file, tex.EncodeToPNG());
            Object.Destroy(tex);
        }

        private static void HidePlayer(PlayerController pc)
        {
            if (!pc) return;
            // Includes inactive children, so parts shown later stay hidden too; nothing here turns
            // them back on.
            foreach (Renderer r in pc.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            // Overlay and camera-space canvases are switched off; world-space canvases stay
            // visible in the shots.
            foreach (Canvas c in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None))
                if (c.renderMode != RenderMode.WorldSpace) c.enabled = false;
        }

        // ---------- staging ----------

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v.sqrMagnitude < 0.0001f ? Vector3.forward : v.normalized; }

        private static Spawned Alien(Vector3 pos, Vector3 faceTowards, Look look, int i)
        {
            // A fresh copy of the player model from Resources for each figure; if the load fails,
            // Instantiate receives null.
            GameObject go = Object.Instantiate(Resources.Load<GameObject>("Models/AlienPlayer"));
            go.name = "WebAlien_" + i;
            go.transform.position = pos;
            go.transform.rotation = Quaternion.LookRotation(Flat(faceTowards - pos));
            // Slightly smaller than full size.
            go.transform.localScale = Vector3.one * 0.93f;
            // Colliders are removed so the figures don't push against the scene or the real
            // characters.
            foreach (Collider c in go.GetComponentsInChildren<Collider>()) Destroy(c);
            // Out-of-range skin indexes clamp to the first or last colour; Item2 of the tuple is
            // the colour.
            Color skin = Cosmetics.SkinColors[Mathf.Clamp(look.skin, 0, Cosmetics.SkinColors.Length - 1)].Item2;
            CosmeticDresser.Dress(go.transform, skin, look.outfit, look.face, go.layer);
            Transform head = Find(go.transform, "Head");
            GameObject hat = string.IsNullOrEmpty(look.hat) ? null
                : Cosmetics.Attach("Hat_" + look.hat, Find(go.transform, "HatAnchor") ?? head);
            if (!string.IsNullOrEmpty(look.glasses)) Cosmetics.Attach("Glasses_" + look.glasses, Find(go.transform, "GlassesAnchor") ?? head);
            Transform ant = Find(go.transform, "Antennae");
            // Antennae are hidden under any hat except the propeller cap.
            if (ant && hat && look.hat != "propeller_cap") ant.gameObject.SetActive(false);
            Transform muzzle = HeldGadget.Attach(go.transform, look.gadget, go.layer);
            return new Spawned { root = go.transform, muzzle = muzzle ? muzzle : go.transform };
        }

        private static void Rot(Transform root, string part, Vector3 euler)
        {
            Transform t = Find(root, part);
            // Multiplies onto the current rotation, so poses are offsets from the model's rest
            // pose. A missing bone is skipped silently.
            if (t) t.localRotation = t.localRotation * Quaternion.Euler(euler);
        }

        private static void PoseAim(Spawned s, bool up = false)
        {
            // up raises the gun arm to -120 degrees instead of a level -82 and leans the torso
            // back 8 degrees instead of forward 4.
            Rot(s.root, "ArmUpper_R", new Vector3(up ? -120f : -82f, 6f, -4f));
            Rot(s.root, "ArmLower_R", new Vector3(-6f, 0f, 0f));
            Rot(s.root, "LegUpper_L", new Vector3(-18f, 0f, 0f));
            Rot(s.root, "LegUpper_R", new Vector3(14f, 0f, 0f));
            Rot(s.root, "Torso", new Vector3(up ? -8f : 4f, 0f, 0f));
        }

        private static void PoseTyping(Transform r)
        {
            // Both forearms bend down and forward, with the torso and head tipped toward the
            // station, as if typing.
            Rot(r, "ArmUpper_R", new Vector3(-60f, 0f, -12f)); Rot(r, "ArmLower_R", new Vector3(-35f, 0f, 0f));
            Rot(r, "ArmUpper_L", new Vector3(-60f, 0f, 12f)); Rot(r, "ArmLower_L", new Vector3(-35f, 0f, 0f));
            Rot(r, "Torso", new Vector3(10f, 0f, 0f)); Rot(r, "Head", new Vector3(14f, 0f, 0f));
        }

        private static void PoseJump(Transform r)
        {
            // Both legs tucked, the left more, with both arms thrown overhead.
            Rot(r, "LegUpper_L", new Vector3(-70f, 0f, 0f)); Rot(r, "LegLower_L", new Vector3(85f, 0f, 0f));
            Rot(r, "LegUpper_R", new Vector3(-35f, 0f, 0f)); Rot(r, "LegLower_R", new Vector3(60f, 0f, 0f));
            Rot(r, "ArmUpper_L", new Vector3(-150f, 0f, 20f)); Rot(r, "ArmUpper_R", new Vector3(-150f, 0f, -20f));
            Rot(r, "Head", new Vector3(-10f, 0f, 0f));
        }

        private static void PoseRun(Transform r)
        {
            // Forward lean with legs and arms in opposite swing, as in mid-stride.
            Rot(r, "Torso", new Vector3(14f, 0f, 0f));
            Rot(r, "LegUpper_L", new Vector3(-55f, 0f, 0f)); Rot(r, "LegLower_L", new Vector3(40f, 0f, 0f));
            Rot(r, "LegUpper_R", new Vector3(35f, 0f, 0f)); Rot(r, "LegLower_R", new Vector3(55f, 0f, 0f));
            Rot(r, "ArmUpper_L", new Vector3(45f, 0f, 0f)); Rot(r, "ArmLower_L", new Vector3(-50f, 0f, 0f));
            Rot(r, "ArmUpper_R", new Vector3(-55f, 0f, 0f)); Rot(r, "ArmLower_R", new Vector3(-60f, 0f, 0f));
        }

        private static void Tag(Transform alien, string name, Vector3 cam, bool speaking)
        {
            var go = new GameObject("NameTag");
            go.transform.SetParent(alien, false);
            // 2.3 units above the root in the figure's local space, so with the 0.93 scale it sits
            // about 2.14 units up in the world.
            go.transform.localPosition = new Vector3(0f, 2.3f, 0f);
            var tm = go.AddComponent<TextMesh>();
            tm.text = name;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            // A character size of 0.04 with font size 64 keeps the glyphs sharp while the text
            // stays small.
            tm.characterSize = 0.04f;
            tm.fontSize = 64;
            tm.color = new Color(0.85f, 1f, 0.85f);
            var font = Resources.Load<Font>("Fonts/UIFont");
            // The renderer must use the font's material, or the text would draw with the wrong
            // glyph texture.
            if (font) { tm.font = font; go.GetComponent<MeshRenderer>().sharedMaterial = font.material; }
            // Faces the given camera; Render re-aims tags for each view.
            go.transform.rotation = Quaternion.LookRotation(go.transform.position - cam);
            if (!speaking) return;
            var icon = SpeakingIcon.Build(alien, null, 2.75f, alien.gameObject.layer);
            // The icon component is disabled so its own per-frame code doesn't run; the Mic child
            // is then scaled 2.2 and aimed by hand.
            icon.enabled = false;
            Transform mic = icon.transform.Find("Mic");
            if (mic) { mic.localScale = Vector3.one * 2.2f; mic.rotation = Quaternion.LookRotation(mic.position - cam); }
        }

        private static void Mark(Vector3 pos, string text, Color c)
        {
            // The "Mark_" name prefix is how Render finds these labels to turn them toward the
            // camera.
            var go = new GameObject("Mark_" + text);
            go.transform.position = pos;
            var tm = go.AddComponent<TextMesh>();
            tm.text = text;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.characterSize = 0.16f;
            tm.fontSize = 96;
            tm.fontStyle = FontStyle.Bold;
            tm.color = c;
            var font = Resources.Load<Font>("Fonts/UIFont");
            if (font) { tm.font = font; go.GetComponent<MeshRenderer>().sharedMaterial = font.material; }
        }

        private static void Beam(Transform from, Vector3 to, Color color, float width)
        {
            Vector3 a = from.position, d = to - a;
            var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Destroy(go.GetComponent<Collider>());
            go.name = "WebBeam";
            // Unity's cylinder is 2 units tall along Y. Placing it at the midpoint and scaling Y
            // by half the distance spans it end to end, e.g. a 6-unit gap gives Y scale 3.
            go.transform.position = a + d * 0.5f;
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, d);
            // width sets the diameter, since the cylinder primitive is 1 unit across.
            go.transform.localScale = new Vector3(width, d.magnitude * 0.5f, width);
            var mat = MaterialLibrary.BeamInstance(color, 8f, 0f, 1.2f);
            // A vertical fade of zero keeps the beam at the same strength along its whole length.
            mat.SetFloat("_VerticalFade", 0f);
            go.GetComponent<Renderer>().sharedMaterial = mat;
            var light = new GameObject("BeamGlow").AddComponent<Light>();
            light.transform.position = to;
            // The glow at the target uses the beam colour halved and clamped to 0–1, e.g.
            // (0.5,1.6,2) becomes (0.25,0.8,1).
            light.color = new Color(Mathf.Clamp01(color.r / 2f), Mathf.Clamp01(color.g / 2f), Mathf.Clamp01(color.b / 2f));
            light.range = 4f;
            light.intensity = 2.5f;
        }

        private static Transform Find(Transform t, string n)
        {
            // Depth-first search that matches an exact name or the name with a "." suffix, e.g.
            // "Head.001". The first match in tree order wins.
            if (t.name == n || t.name.StartsWith(n + ".")) return t;
            foreach (Transform c in t) { Transform f = Find(c, n); if (f) return f; }
            return null;
        }
    }
}
