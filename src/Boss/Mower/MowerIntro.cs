/*
 * Plays the boss's entrance as a three-beat cutscene through a temporary camera. First the shed
 * doors open while the camera pushes in, then the boss drives out past a low camera as its engine
 * loop rises in pitch, and last it slides to its fight position under a title card. Play spawns a
 * host object, waits for Run to end and destroys the host. Run flags the arena as in intro, takes
 * input focus, hides the player HUD and disables the main camera; Finish undoes all of these once,
 * whether reached at the end of Run or through OnDestroy.
 */
using System.Collections;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Missions;
using AlienGame.Player;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace AlienGame.Boss.Mower
{
    /// <summary>The Mownarch 9000's debut: the shed doors swing open, it storms out past the camera, skids to its
    /// starting spot and the title card reads out.</summary>
    public class MowerIntro : MonoBehaviour
    {
        /// <summary>
        /// Sum of the three beats, 3 + 3.4 + 3.2 seconds; Run times itself by the beat lengths, not
        /// by this constant.
        /// </summary>
        public const float Length = 9.6f;

        MowerArena arena;
        Camera cam, mainCam;
        TitleCard card;
        bool finished;

        /// <summary>
        /// Runs as a nested coroutine of the caller, so the caller resumes only after the cutscene
        /// ends.
        /// </summary>
        public static IEnumerator Play(MowerArena arena)
        {
            var go = new GameObject("MowerIntro");
            var intro = go.AddComponent<MowerIntro>();
            intro.arena = arena;
            yield return intro.Run();
            if (go) Destroy(go);
        }

        IEnumerator Run()
        {
            var boss = arena.boss;
            var player = PlayerController.Instance;
            arena.SetIntroPlaying(true);
            // Finish undoes the input focus, the hidden HUD and the disabled main camera, so any
            // change here needs a matching step there.
            InputFocus.Push(this, lockCursor: true);
            PlayerHUD.Instance?.SetHidden(true);

            // our own camera for the cutscene
            var camGo = new GameObject("IntroCam");
            cam = camGo.AddComponent<Camera>();
            cam.fieldOfView = 55f;
            cam.nearClipPlane = 0.2f;
            cam.farClipPlane = 1200f;
            // Depth 20 orders this camera after lower-depth ones, and the main camera is disabled
            // as well.
            cam.depth = 20f;
            cam.GetUniversalAdditionalCameraData().renderPostProcessing = true;
            mainCam = player ? player.mainCamera : Camera.main;
            if (mainCam) mainCam.enabled = false;

            // Fallback positions let the scene play without a shed marker or a boss; outside is 23
            // units toward negative z from the shed interior.
            Vector3 inside = arena.shedInside ? arena.shedInside.position : new Vector3(0, 0, 57f);
            Vector3 outside = inside + Vector3.back * 23f;
            // Captures the boss's placed position before moving it into the shed; the last beat
            // returns it there.
            Vector3 fightStart = boss ? boss.transform.position : new Vector3(0, 0, 22f);
            if (boss)
            {
                boss.transform.position = inside;
                boss.transform.rotation = Quaternion.Euler(0, 180f, 0); // nose out of the shed
            }
            var engine = boss ? AudioManager.CreateLoop("mower_loop", boss.transform, 1f, true) : null;
            if (engine)
            {
                engine.maxDistance = 120f;
                engine.pitch = 0.55f;
                engine.Play();
            }

            Vector3 eye = player ? player.transform.position + Vector3.up * 2.2f : new Vector3(0, 2.2f, -36f);
            Vector3 shedLook = inside + new Vector3(0, 6f, -10f);
            float t = 0f;
            bool opened = false;
            while (t < 3f) // beat 1: camera eye → the shed, engine idling
            {
                t += Time.deltaTime;
                // The camera eases 1.5 units up and 6 forward over 3 s, while the shake radius
                // grows with t up to 0.12 units.
                camGo.transform.position = Vector3.Lerp(eye, eye + new Vector3(0, 1.5f, 6f), t / 3f) +
                                           Random.insideUnitSphere * 0.04f * t;
                camGo.transform.LookAt(shedLook);
                // Mathf.Repeat(t, 0.45) falls below one frame's delta only on the frame after t
                // crosses a multiple of 0.45, so from 0.6 s on this pulses about every 0.45 s.
                if (t > 0.6f && Mathf.Repeat(t, 0.45f) < Time.deltaTime)
                    Rumble.Pulse(0.3f, 0.5f, 0.15f);
                if (t > 1.4f && !opened)
                {
                    opened = true;
                    AudioManager.PlayLocal("impact_ceramic", inside + Vector3.back * 10f);
                }

                // The doors stay shut until 1.4 s, then ease open over 0.7 s.
                SetDoors(Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 1.4f) / 0.7f)));
                yield return null;
            }

            // beat 2: it bulldozes out and past the camera
            Vector3 lowCam = outside + new Vector3(9f, 1.3f, -9f);
            t = 0f;
            while (t < 3.4f)
            {
                t += Time.deltaTime;
                float k = Mathf.SmoothStep(0f, 1f, t / 3.4f);
                if (boss) boss.transform.position = Vector3.Lerp(inside, outside, k);
                if (engine) engine.pitch = Mathf.Lerp(0.55f, 1f, k);
                camGo.transform.position = lowCam + Vector3.right * (t * 0.4f);
                camGo.transform.LookAt((boss ? boss.transform.position : outside) + Vector3.up * 4.5f);
                SetDoors(1f);
                yield return null;
            }

            // beat 3: title card while it skids to its waiting spot ahead
            card = TitleCard.Show("FINAL BOSS", "MOWNARCH 9000", "Supreme Groundskeeper of Gardenia  -  \"GET. OFF. MY. LAWN.\"");
            AudioManager.Play2D("alarm_beep", 0.5f, 0.03f);
            t = 0f;
            Vector3 from = outside;
            while (t < 3.2f)
            {
                t += Time.deltaTime;
                float k = Mathf.SmoothStep(0f, 1f, t / 3.2f);
                Vector3 p = Vector3.Lerp(from, fightStart, k);
                if (boss) boss.transform.position = p;
                // camera drifts into the classic corner framing
                camGo.transform.position = p + new Vector3(-4.5f + t * 0.6f, 2.2f, -11.5f + t * 0.4f);
                camGo.transform.LookAt(p + new Vector3(0, 7.2f, -1.5f));
                yield return null;
            }

            if (card) card.Hide();
            if (boss) boss.transform.position = fightStart; // snap to the exact guard post
            if (engine) Destroy(engine.gameObject);
            Finish();
        }

        void SetDoors(float k)
        {
            // Door 0 swings toward -105 degrees and every other door toward +105, scaled by k from
            // 0 (shut) to 1 (open); null entries are skipped.
            if (arena.shedDoors == null) return;
            for (int i = 0; i < arena.shedDoors.Length; i++)
                if (arena.shedDoors[i])
                    arena.shedDoors[i].localRotation =
                        Quaternion.Euler(0, (i == 0 ? -1f : 1f) * 105f * k, 0);
        }

        void Finish()
        {
            // Both the end of Run and OnDestroy call Finish, and this guard makes the second call
            // do nothing.
            if (finished) return;
            finished = true;
            SetDoors(1f);
            if (cam) Destroy(cam.gameObject);
            if (mainCam) mainCam.enabled = true;
            PlayerHUD.Instance?.SetHidden(false);
            InputFocus.Pop(this);
            if (arena) arena.SetIntroPlaying(false);
        }

        void OnDestroy() => Finish();
    }
}
