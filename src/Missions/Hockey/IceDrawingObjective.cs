/*
 * Each frame every unlit mark is measured, on the flat, against the segment from the Zamboni's
 * position back to its TrailPoint and lit if within passRadius. The server completes the objective
 * once all are lit, and every instance reveals the face art once.
 */
using System.Collections.Generic;
using UnityEngine;
using AlienGame.Audio;
using AlienGame.Net;

namespace AlienGame.Missions.Hockey
{
    /// <summary>
    /// The ice art assignment: every mark the Zamboni passes over lights up; once all marks
    /// are lit, the big alien face is revealed and the objective completes.
    /// </summary>
    public class IceDrawingObjective : Objective
    {
        public ZamboniDriver zamboni;
        public List<Renderer> marks = new List<Renderer>();
        public Material litMaterial;
        public GameObject faceArt;
        public float passRadius = 1.9f;

        /// <summary>
        /// Indices into marks, so the list's order must not change at runtime; the set lights each
        /// mark exactly once.
        /// </summary>
        private readonly HashSet<int> lit = new HashSet<int>();
        private bool revealed;

        public int Done => lit.Count;
        public bool IsLit(int i) => lit.Contains(i);

        public override string DisplayText
            => Completed ? description : $"{description} ({lit.Count}/{marks.Count})";

        void Start() { if (faceArt) faceArt.SetActive(false); }

        void Update()
        {
            if (!zamboni) return;
            var p = zamboni.transform.position;
            var back = zamboni.TrailPoint;

            for (int i = 0; i < marks.Count; i++)
            {
                if (lit.Contains(i) || !marks[i]) continue;
                var m = marks[i].transform.position;
                if (FlatDistToSegment(m, p, back) > passRadius) continue;

                lit.Add(i);
                if (litMaterial) marks[i].sharedMaterial = litMaterial;
                // Widens the mark in X and Z by 1.35 just once, since a lit index is skipped
                // afterwards.
                marks[i].transform.localScale = Vector3.Scale(marks[i].transform.localScale, new Vector3(1.35f, 1f, 1.35f));
                // Cycles through four tones: the first mark lit plays tone_2, the fourth plays
                // tone_1.
                AudioManager.PlayLocal("tone_" + ((1 + lit.Count % 4)), m, 0.6f, 60f);
                // Progress toast on every third mark, skipped for the final one, which gets the
                // completion toast below.
                if (Net.Net.IsServer && !Completed && lit.Count < marks.Count && lit.Count % 3 == 0)
                    Toasts.All($"Ice art: {lit.Count}/{marks.Count} marks traced!");
            }

            if (Net.Net.IsServer && !Completed && marks.Count > 0 && lit.Count >= marks.Count)
            {
                Toasts.All("A GIANT ALIEN FACE now grins up from centre ice!");
                Complete();
            }

            // Kept apart from the server block so non-server instances also show the face, from
            // their own count or from Completed.
            if (!revealed && (Completed || (marks.Count > 0 && lit.Count >= marks.Count)))
            {
                revealed = true;
                if (faceArt) faceArt.SetActive(true);
                AudioManager.PlayLocal("minigame_win", faceArt ? faceArt.transform.position : transform.position, 0.8f, 80f);
            }
        }

        static float FlatDistToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var pp = new Vector2(p.x, p.z);
            var aa = new Vector2(a.x, a.z);
            var bb = new Vector2(b.x, b.z);
            var ab = bb - aa;
            // Projects the point onto the segment, clamped to its ends; a near-zero segment falls
            // back to a. E.g. a=(0,0), b=(4,0), p=(2,1): t = 0.5, distance 1; p=(6,0): t clamps to
            // 1, distance 2.
            float t = ab.sqrMagnitude < 1e-6f ? 0f : Mathf.Clamp01(Vector2.Dot(pp - aa, ab) / ab.sqrMagnitude);
            return (aa + ab * t - pp).magnitude;
        }
    }
}
