using AlienGame.Audio;
using AlienGame.Missions;
using AlienGame.Net;
using AlienGame.Player;
using UnityEngine;

namespace AlienGame.Missions.Mars
{
    /// <summary>
    /// Last objective: stand on the summit plate for a short while; then the colony flag slides down its pole
    /// and the alien flag rises on the summit.
    /// </summary>
    public class FlagPlantObjective : Objective
    {
        /// <summary>
        /// The summit plate is the centre of the presence test in Inside; Update skips the hold
        /// check entirely while this is unset.
        /// </summary>
        public Transform spot;             // summit plate
        public float radius = 3f;
        public float holdSeconds = 2f;
        public Transform colonyFlag;       // colony flag (slides down)
        public Transform alienFlag;        // alien flag on the summit pole (slides up)
        public float raise = 2.6f;         // metres the flags travel

        /// <summary>
        /// Seconds of accumulated presence. It drains at the same rate while nobody is inside and
        /// never drops below zero, so 1.5 s in and then 0.5 s out leaves 1.0 s.
        /// </summary>
        float held;
        /// <summary>
        /// Flag animation clock: negative until the flag is planted.
        /// </summary>
        private float t = -1f;
        Vector3 alienFrom, colonyFrom;

        void Start()
        {
            // The alien flag stays hidden until completion. If the objective is already complete
            // here, Update still plays the raise from the start.
            if (alienFlag) { alienFrom = alienFlag.localPosition; alienFlag.gameObject.SetActive(Completed); }
            if (colonyFlag) colonyFrom = colonyFlag.localPosition;
        }

        bool Inside(Vector3 p)
        {
            Vector3 d = p - spot.position;
            // This is a vertical cylinder: inside the horizontal radius and within a fixed 3 m
            // above or below the plate, whatever the radius is.
            return Mathf.Abs(d.y) < 3f && new Vector2(d.x, d.z).magnitude < radius;
        }

        public float Progress => Mathf.Clamp01(held / holdSeconds);

        void Update()
        {
            // This runs once per machine on the frame Completed is first seen true. After it, t is
            // never negative again.
            if (Completed && t < 0f)
            {
                t = 0f;
                if (alienFlag) alienFlag.gameObject.SetActive(true);
                AudioManager.PlayLocal("hypno_done", spot.position, 1f, 50f);
            }
            // The easing reaches full travel at 2.5 s. The last half second before the 3 s cut-off
            // only holds the final pose.
            if (t >= 0f && t < 3f) // plays on every machine off the synced trigger
            {
                t += Time.deltaTime;
                float e = Mathf.SmoothStep(0, 1, Mathf.Clamp01(t / 2.5f));
                if (alienFlag) alienFlag.localPosition = alienFrom + Vector3.up * raise * e;
                if (colonyFlag) colonyFlag.localPosition = colonyFrom - Vector3.up * raise * e;
            }

            // Only the server measures presence and calls Complete. Clients only play the flag
            // animation.
            if (Completed || !Net.Net.IsServer || !spot) return;
            bool inside = false;
            // One player inside is enough. Without an active session or players, only the local
            // player is tested.
            if (Net.Net.Active && Net.Net.Players.Count > 0)
            {
                foreach (var p in Net.Net.Players) if (p && Inside(p.transform.position)) inside = true;
            }
            else if (PlayerController.Instance) inside = Inside(PlayerController.Instance.transform.position);

            held = inside ? held + Time.deltaTime : Mathf.Max(0, held - Time.deltaTime);
            // With the 2 s default, a continuous 2 s stay completes, and so does 3 s inside with 1
            // s outside in between.
            if (held >= holdSeconds)
            {
                Toasts.All("The alien flag flies over Mount Zorp. Mars has new management.");
                Complete();
            }
        }

        /// <summary>
        /// The percentage is shown only while some hold time has built up.
        /// </summary>
        public override string DisplayText => Completed || held <= 0 ? description : $"{description} ({Mathf.RoundToInt(Progress * 100)}%)";
    }
}
