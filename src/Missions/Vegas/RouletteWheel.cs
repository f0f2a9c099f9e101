using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Net;
using UnityEngine;

namespace AlienGame.Missions.Vegas
{
    /// <summary>
    /// The rigged wheel on the centre stage. The ball loops above the wheel while guests gamble; if a
    /// Gravity Well is pulled within 5.5m of the wheel it snaps onto the green alien 00 pocket. The
    /// wheel's win is one-way: if the roulette objective is completed anyway, the wheel also pays out.
    /// </summary>
    public class RouletteWheel : MonoBehaviour
    {
        /// <summary>
        /// Nothing in this class runs until both wheel and ball are assigned.
        /// </summary>
        public Transform wheel;
        public Transform ball;
        [Tooltip("Local angle (degrees, about the wheel's Y) of the green alien pocket on the wheel model")]
        public float alienPocketAngle;
        public float ballRadius = 0.36f;
        public float pocketRadius = 0.25f;
        public float ballHeight = 0.09f;
        [Tooltip("A Gravity Well this close to the wheel rigs the spin")]
        public float pullRadius = 5.5f;
        public NPCBrain croupier;
        [Tooltip("Shown when the house loses (chip shower, flashing sign)")]
        public GameObject[] showOnWin;

        public RouletteObjective objective;

        float wheelSpeed = 60f, ballSpeed = -260f;
        float ballAngle;
        float scanTimer, settle;
        Vector3 ballFrom;
        public bool Won { get; private set; }

        void Start()
        {
            if (showOnWin != null) foreach (var g in showOnWin) if (g) g.SetActive(false);
        }

        void Update()
        {
            if (!wheel || !ball) return;
            wheel.Rotate(0f, wheelSpeed * Time.deltaTime, 0f, Space.Self);

            if (!Won)
            {
                // dealer's ball: laps the track, slowing down, then gets kicked back up to speed
                ballAngle += ballSpeed * Time.deltaTime;
                // The ball slows by 25 deg/s each second. From -260 it hits the -95 kick-back in
                // about 6.6s; each later lap from -320 lasts about 9s.
                ballSpeed = Mathf.MoveTowards(ballSpeed, -90f, 25f * Time.deltaTime);   // slowly spins down
                if (ballSpeed > -95f) ballSpeed = -320f;                                // kicks back off when too slow
                float a = ballAngle * Mathf.Deg2Rad;
                // The extra 0.02 keeps the ball just above the track height.
                ball.position = wheel.position + new Vector3(Mathf.Cos(a) * ballRadius, ballHeight + 0.02f, Mathf.Sin(a) * ballRadius);
                // Only the server looks for the rig. Clients reach Win only through the
                // objective's Completed flag.
                if (Net.Net.IsServer) ScanForGravity();
                // Win(false) skips the croupier line, the toast and the fanfare.
                if (objective && objective.Completed) Win(false);     // players won by other means: jackpot
            }
            else
            {
                // settling into the alien pocket
                settle = Mathf.Min(1f, settle + Time.deltaTime * 0.8f);
                // The pocket is placed in the wheel's local space, so the target keeps turning
                // with the wheel after the win.
                Vector3 pocket = wheel.TransformPoint(Quaternion.Euler(0f, alienPocketAngle, 0f)
                                                      * new Vector3(pocketRadius, ballHeight - 0.03f, 0f));
                ball.position = Vector3.Lerp(ballFrom, pocket, Mathf.SmoothStep(0f, 1f, settle))
                              + Vector3.up * Mathf.Sin(settle * Mathf.PI) * 0.12f;     // little bounce
                // Once settled, the Lerp start equals the target and the bounce term sin(PI) is 0,
                // so the ball rides in the pocket as it turns.
                if (settle >= 1f) ballFrom = pocket;
            }
        }

        void ScanForGravity()
        {
            scanTimer -= Time.deltaTime;
            // Scans run at most every 0.15s, not every frame.
            if (scanTimer > 0f) return;
            scanTimer = 0.15f;
            foreach (var g in FindObjectsByType<Weapons.GravityInstance>(FindObjectsSortMode.None))
            {
                if (!g) continue;
                var rb = g.GetComponent<Rigidbody>();
                // Wells without a Rigidbody, or already kinematic, count as landed.
                if (rb && !rb.isKinematic) continue;     // wells still in flight don't count
                Vector3 d = g.transform.position - wheel.position;
                // Only wells within 4m vertically count. The pull radius is measured flat on the
                // wheel's plane.
                if (Mathf.Abs(d.y) > 4f) continue;
                d.y = 0f;
                // The first qualifying well wins; the rest are not checked.
                if (d.magnitude <= pullRadius) { Win(true); break; }
            }
        }

        /// <param name="logic">true when the rig caught the ball (calls out to the croupier)</param>
        void Win(bool logic)
        {
            // Repeat calls do nothing, so the effects fire once.
            if (Won) return;
            Won = true; settle = 0f; ballFrom = ball.position;
            wheelSpeed = 25f;
            if (showOnWin != null) foreach (var g in showOnWin) if (g) g.SetActive(true);
            AudioManager.PlayLocal("score_tick", wheel.position, 1f, 25f);
            if (!logic) return;      // players won by other means: the cheerful version below only if the rig caught it
            if (croupier && croupier.isActiveAndEnabled)
                croupier.Say("Double zero... ALIEN?! The house... LOSES?!", 4.5f);
            Toasts.All("The ball dropped into the alien 00. JACKPOT! The house loses!");
            AudioManager.Play("minigame_win", wheel.position, 0.9f, 0.02f, 35f);
        }

        void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.7f, 0.3f, 1f);
            if (wheel) Gizmos.DrawWireSphere(wheel.position, pullRadius);
        }
    }
}
