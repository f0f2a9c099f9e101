/*
 * Shows an extraction beam once activated, and on the server counts time while every tracked
 * player stands in it, firing Extracted when that time reaches holdTime. The server publishes
 * activation and the progress fraction through NetGame's synced values. Remote clients activate
 * from the open flag and read the progress for their banner. Each frame both sides count players
 * inside and pass that count to ShowBanner for the local HUD. Activate relies on the column that
 * Start creates.
 */
using System;
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Core;
using AlienGame.Net;
using AlienGame.Player;
using AlienGame.UI;
using UnityEngine;

namespace AlienGame.Missions
{
    /// <summary>Extraction: once activated, a beam of light goes up at the zone.
    /// In multiplayer the beam only goes home once EVERY player is inside it: the
    /// server watches all of them, a countdown banner runs to "BEAMING UP..." and
    /// drains back if anyone steps out.</summary>
    public class ExtractionZone : MonoBehaviour
    {
        public bool Active { get; private set; }
        public float radius = 1.8f;
        public float holdTime = 1.5f;   // how long the crew must all stay inside it
        public event Action Extracted;

        GameObject column;
        Material colMat;
        Light glow;
        float progress;                 // server-side countup while all inside
        bool done;

        void Start()
        {
            // Light beam column
            column = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            column.name = "ExtractionBeam";
            // Without its collider the beam blocks nothing; players are detected only by the
            // distance test in Inside.
            MaterialLibrary.SafeDestroy(column.GetComponent<Collider>());
            column.transform.SetParent(transform, false);
            column.transform.localPosition = new Vector3(0, 15, 0);
            // A unit cylinder is 2 tall, so a y scale of 15 makes it 30 high; centred 15 up, it
            // rises from the zone's base, and an x/z scale of radius*2 matches the circle Inside
            // tests.
            column.transform.localScale = new Vector3(radius * 2, 15, radius * 2);
            colMat = MaterialLibrary.BeamInstance(new Color(0.5f, 2.2f, 1f, 0.7f), 8f, -1.5f, 0f);
            colMat.SetFloat("_VerticalFade", 0f);
            column.GetComponent<Renderer>().sharedMaterial = colMat;
            glow = new GameObject("ExtractGlow").AddComponent<Light>();
            glow.transform.SetParent(transform, false);
            glow.transform.localPosition = Vector3.up * 2;
            glow.type = LightType.Point;
            glow.color = new Color(0.5f, 1f, 0.6f);
            glow.range = 8;
            glow.intensity = 0;
            // Glow stays dark and the beam hidden until Activate; Update then drives both.
            column.SetActive(false);
        }

        public void Activate()
        {
            // Repeat calls, including the client path in Update, do nothing after the first.
            if (Active) return;
            Active = true;
            column.SetActive(true);
            AudioManager.Play("beam_arrive", transform.position, 1f, 0f, 60);
            if (Net.Net.IsServer && NetGame.Instance && NetGame.Instance.IsSpawned)
                NetGame.Instance.ExtractionOpen.Value = true;
        }

        bool Inside(Vector3 p)
        {
            Vector3 d = p - transform.position;
            d.y = 0;
            // Horizontal distance must be under radius and height within 3 either way; with radius
            // 1.8, a player 1.5 sideways and 2 up counts as inside.
            return d.magnitude < radius && Mathf.Abs(p.y - transform.position.y) < 3f;
        }

        void Update()
        {
            // A remote client never runs the server's Activate call, so it activates from the
            // synced flag, which also plays the arrival sound locally.
            if (!Active && Net.Net.IsRemoteClient && NetGame.Instance && NetGame.Instance.ExtractionOpen.Value) Activate();
            // After extraction, the beam keeps its last brightness and the banner stops updating.
            if (!Active || done) return;
            float pulse = 0.9f + Mathf.Sin(Time.time * 3) * 0.1f;
            // Intensity eases toward a pulse between 0.8 and 1.0, moving at most 1 per second
            // rather than jumping.
            colMat.SetFloat("_Intensity", Mathf.MoveTowards(colMat.GetFloat("_Intensity"), pulse, Time.deltaTime));
            glow.intensity = 3f * pulse;

            // ---- who's standing in the beam? --------------------------------
            int total = 0, inside = 0;
            if (Net.Net.IsServer)
            {
                // With networking active, each non-null entry in the player list counts; otherwise
                // the local controller is the only player counted.
                if (Net.Net.Active && Net.Net.Players.Count > 0)
                {
                    foreach (var pl in Net.Net.Players)
                    {
                        if (!pl) continue;
                        total++;
                        if (Inside(pl.transform.position)) inside++;
                    }
                }
                else if (PlayerController.Instance)
                {
                    total = 1;
                    inside = Inside(PlayerController.Instance.transform.position) ? 1 : 0;
                }
                // total > 0 keeps an empty crew from counting as all inside.
                bool crew = total > 0 && inside == total;
                // Progress rises with frame time while all are in and falls twice as fast
                // otherwise, never below 0. With holdTime 1.5, an unbroken crew extracts after 1.5
                // s, and a 1 s exit erases 2 s of progress.
                progress = crew ? progress + Time.deltaTime : Mathf.Max(0f, progress - Time.deltaTime * 2f);
                if (NetGame.Instance && NetGame.Instance.IsSpawned)
                    NetGame.Instance.ExtractionProgress.Value = progress / holdTime;
                if (progress >= holdTime)
                {
                    // Setting done stops further Update work, so Extracted fires once.
                    done = true;
                    AudioManager.Play("beam_up", transform.position, 1f, 0f, 80);
                    Extracted?.Invoke();
                }
                ShowBanner(inside, total, progress / holdTime);
            }
            else
            {
                // Clients count players from their local copies of positions, but the progress
                // fraction comes from the server.
                foreach (var pl in Net.Net.Players)
                {
                    if (!pl) continue;
                    total++;
                    if (Inside(pl.transform.position)) inside++;
                }
                ShowBanner(inside, total, NetGame.Instance ? NetGame.Instance.ExtractionProgress.Value : 0f);
            }
        }

        void ShowBanner(int inside, int total, float frac)
        {
            var me = PlayerController.Instance;
            bool meInside = me && Inside(me.transform.position);
            // Progress above 2% shows the percentage, so 0.5 gives 50%. Otherwise, a player inside
            // with others present sees the crew count. Otherwise the banner is cleared, unless
            // police have been called, in which case it is left alone.
            if (frac > 0.02f)
                PlayerHUD.Instance?.SetBanner(
                    $"BEAMING UP... {Mathf.RoundToInt(frac * 100)}%",
                    new Color(0.1f, 0.45f, 0.2f, 0.9f));
            else if (meInside && total > 1)
                PlayerHUD.Instance?.SetBanner(
                    $"WAITING FOR THE CREW  {inside}/{total} IN THE BEAM",
                    new Color(0.1f, 0.35f, 0.45f, 0.9f));
            else if (!AlertManager.Instance || !AlertManager.Instance.PoliceCalled)
                PlayerHUD.Instance?.SetBanner(null);
        }
    }
}
