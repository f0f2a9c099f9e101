/*
 * Plays the boss victory sequence as one coroutine on its own temporary object: a slow-motion
 * orbit of the boss, a pull-back over the crater, then a pistol reveal in a light beam. It takes
 * input focus, hides the player HUD and swaps the player camera for a dedicated high-depth camera.
 * It restores all of these before granting the pistol. OnDestroy repeats the time-scale, camera
 * and focus restore, so a cutscene destroyed mid-run does not leave slow motion or a disabled
 * player camera.
 */
using System.Collections;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Player;
using AlienGame.UI;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace AlienGame.Boss
{
    /// <summary>Victory cutscene: slow-mo camera sweep around Gorgax, then a dramatic pull-back over the battlefield, then the SECRET
    /// WEAPON reveal (a giant pistol floating and spinning above a beam of light in the crater) with the pistol title card and sting.</summary>
    public class BossVictoryCutscene : MonoBehaviour
    {
        public static void Play(BossArena arena)
        {
            GameObject go = new GameObject("BossVictoryCutscene");
            // The coroutine runs on the new object, so it lives exactly as long as that object;
            // Run destroys the object as its last step.
            go.AddComponent<BossVictoryCutscene>().StartCoroutine(go.GetComponent<BossVictoryCutscene>().Run(arena));
        }

        private IEnumerator Run(BossArena arena)
        {
            PlayerController pc = PlayerController.Instance;
            OverlordBoss boss = arena ? arena.boss : null;
            // Without a boss the camera aims 3 units above the world origin.
            Vector3 focus = boss ? boss.transform.position + Vector3.up * 2.5f : Vector3.up * 3f;
            // Without an arena centre, the ground point is the focus dropped to y = 0.
            Vector3 ground = boss && boss.arenaCenter ? boss.arenaCenter.position : new Vector3(focus.x, 0, focus.z);

            InputFocus.Push(this, showCursor: true);
            PlayerHUD.Instance?.SetHidden(true);

            // A dedicated cinematic camera so we don't fight the player rig.
            GameObject camGo = new GameObject("CutsceneCam");
            Camera cutCam = camGo.AddComponent<Camera>();
            cutCam.fieldOfView = 55f;
            cutCam.nearClipPlane = 0.1f;
            cutCam.farClipPlane = 800f;
            // Depth 20 draws this camera over lower-depth cameras; the player camera is also
            // disabled below.
            cutCam.depth = 20f;
            UnityEngine.Rendering.Universal.UniversalAdditionalCameraData d = cutCam.GetUniversalAdditionalCameraData();
            d.renderPostProcessing = true;
            Camera mainCam = pc ? pc.mainCamera : Camera.main;
            if (mainCam) mainCam.enabled = false;

            // All loops advance with unscaled delta time, so their durations stay in real seconds
            // while the world runs at 35% speed.
            Time.timeScale = 0.35f;

            // SWEEP: orbit Gorgax ~110 degrees.
            float t = 0f;
            Vector3 start = mainCam ? mainCam.transform.position : focus + new Vector3(0f, 2f, -10f);
            while (t < 2.4f)
            {
                t += Time.unscaledDeltaTime;
                float angle = Mathf.Lerp(-40f, 70f, t / 2.4f) * Mathf.Deg2Rad;
                Vector3 orbit = focus + new Vector3(Mathf.Sin(angle) * 9f, 2.5f, -Mathf.Cos(angle) * 9f);
                // The camera moves from its starting position onto the orbit path over the first
                // 0.6 s, then follows the orbit; at t = 1.2 s the angle is 15 degrees on a 9 unit
                // radius.
                cutCam.transform.position = Vector3.Lerp(start, orbit, Mathf.SmoothStep(0, 1, Mathf.Min(1f, t / 0.6f)));
                cutCam.transform.LookAt(focus + Random.insideUnitSphere * 0.08f); // slight screenshake
                yield return null;
            }
            // Normal speed is restored before the title card and stinger.
            Time.timeScale = 1f;

            TitleCard card = TitleCard.Show("VICTORY!", "OVERLORD GORGAX DEFEATED", "The Moon belongs to Commander Zib.");
            AlienGame.Audio.AudioManager.PlayStinger("stinger_victory", 1f);

            // PULL BACK and rise high to frame the whole crater.
            Vector3 from = cutCam.transform.position;
            Vector3 high = ground + new Vector3(-10f, 9f, -16f);
            t = 0f;
            while (t < 3.2f)
            {
                t += Time.unscaledDeltaTime;
                cutCam.transform.position = Vector3.Lerp(from, high, Mathf.SmoothStep(0, 1, t / 3.2f));
                // The look target slides from the boss down to 2 units above the crater centre, in
                // step with the rise.
                cutCam.transform.LookAt(Vector3.Lerp(focus, ground + Vector3.up * 2f, t / 3.2f));
                yield return null;
            }

            if (card) card.Hide();

            // SECRET WEAPON REVEAL: the pistol descends in a beam of light in the middle of the crater.
            GameObject reveal = new GameObject("PistolReveal");
            GameObject pistolPrefab = Resources.Load<GameObject>("Models/Weapons/Gun_pistol");
            if (pistolPrefab)
            {
                Transform pm = Object.Instantiate(pistolPrefab, reveal.transform).transform;
                pm.localScale = Vector3.one * 7f;
                pm.localRotation = Quaternion.Euler(0f, 90f, 0f);
            }
            GameObject beam = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            MaterialLibrary.SafeDestroy(beam.GetComponent<Collider>());
            beam.transform.position = ground + Vector3.up * 12f;
            // Unity's cylinder primitive is 2 units tall, so a Y scale of 12 centred 12 units up
            // spans from the ground to 24 units high.
            beam.transform.localScale = new Vector3(2.2f, 12f, 2.2f);
            Material bm = MaterialLibrary.BeamInstance(new Color(2.2f, 1.8f, 0.8f, 0.7f), 10f, 2f, 1.3f);
            bm.SetFloat("_VerticalFade", 0f); // hard vertical pillar
            beam.GetComponent<Renderer>().sharedMaterial = bm;

            Light l = new GameObject("RevealLight").AddComponent<Light>();
            l.type = LightType.Point;
            l.range = 12f;
            l.intensity = 5f;
            l.color = new Color(1f, 0.85f, 0.5f);
            l.transform.position = ground + Vector3.up * 2.5f;
            TitleCard card2 = TitleCard.Show("SECRET WEAPON", "THE EARTHLING PISTOL", "Crude. Loud. Human. It actually hurts people.");
            AlienGame.Audio.AudioManager.Play2D("abduct", 0.8f, 0.03f);

            Vector3 camA = ground + new Vector3(0f, 3.2f, -7.5f);
            t = 0f;
            while (t < 4.2f)
            {
                t += Time.unscaledDeltaTime;
                float rise = Mathf.SmoothStep(0, 1, Mathf.Min(1f, t / 2f));
                // The pistol drops from 14 to 2.6 units above the ground during the first 2 s,
                // then hovers while it keeps spinning at 90 degrees per second.
                reveal.transform.position = Vector3.Lerp(ground + Vector3.up * 14f, ground + Vector3.up * 2.6f, rise);
                reveal.transform.Rotate(0f, 90f * Time.unscaledDeltaTime, 0f);
                // The camera closes a fraction of the remaining distance to camA each frame, about
                // 2 per second, which gives an ease-out approach.
                cutCam.transform.position = Vector3.Lerp(cutCam.transform.position, camA, Time.unscaledDeltaTime * 2f);
                cutCam.transform.LookAt(reveal.transform.position);
                yield return null;
            }
            if (card2) card2.Hide();

            // Cleanup cutscene objects.
            Destroy(reveal);
            Destroy(beam);
            Destroy(l.gameObject);
            Destroy(camGo);
            // The player camera, HUD and input focus are restored before the pistol is granted and
            // the toast is shown.
            if (mainCam) mainCam.enabled = true;
            PlayerHUD.Instance?.SetHidden(false);
            InputFocus.Pop(this);

            BossArena.GivePistol(pc);
            PlayerHUD.Instance?.ShowToast("You got the EARTHLING PISTOL! Gorgax is finished: get to the beam-up point in the middle of the crater.");
            Destroy(gameObject);
        }

        private void OnDestroy()
        {
            // Only resets time scale that is still below normal, which covers a cutscene destroyed
            // during the slow-motion sweep.
            if (Time.timeScale < 1f) Time.timeScale = 1f;
            PlayerController pc = PlayerController.Instance;
            if (pc && pc.mainCamera && !pc.mainCamera.enabled) pc.mainCamera.enabled = true;
            InputFocus.Pop(this);
        }
    }
}
