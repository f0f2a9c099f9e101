/*
 * Spins a roulette wheel forever and keeps a ball circling it on a looping, slowing orbit until a
 * win. A win comes either from the server finding a resting Gravity Well near the wheel or from
 * the linked objective being completed. Win is one-shot; it slows the wheel, reveals the win
 * objects and switches Update to easing the ball into the alien pocket. The announcement and
 * croupier line happen only on the Gravity Well path.
 */
using UnityEngine;
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Net;
using AlienGame.Weapons;

namespace AlienGame.Missions.Vegas
{
    /// <summary>
    /// The Planet Vegas roulette wheel. The wheel KEEPS SPINNING, and any Gravity Well
    /// placed near it reaches into the mechanism and rigs the outcome — dropping the ball straight
    /// into the green ALIEN POCKET.
    /// Server decides; the ball arc is local.
    /// </summary>
    public class RouletteWheel : MonoBehaviour
    {
        public Transform wheel;
        public Transform ball;
        public float ballRadius = 0.36f;
        public float pocketRadius = 0.25f;
        public float ballHeight = 0.09f;
        [Tooltip("Local angle (degrees, about the wheel's Y) of the green alien pocket on the wheel model")]
        public float alienPocketAngle;
        [Tooltip("A Gravity Well this close to the wheel rigs the spin")]
        public float pullRadius = 5.5f;
        public NPCBrain croupier;
        [Tooltip("Shown when the house loses (chip shower, flashing sign)")]
        public GameObject[] showOnWin;
        public RouletteObjective objective;

        public bool Won { get; private set; }

        /// <summary>
        /// ballSpeed is negative, so the ball orbits opposite to the wheel's positive spin.
        /// </summary>
        float wheelSpeed = 60, ballAngle, ballSpeed = -260, scanTimer, settle;
        Vector3 ballFrom;

        void Start()
        {
            if (showOnWin != null)
                foreach (GameObject g in showOnWin) if (g) g.SetActive(false);
        }

        void Update()
        {
            if (!wheel || !ball) return;

            // spin forever
            wheel.Rotate(0f, wheelSpeed * Time.deltaTime, 0f, Space.World);

            if (!Won)
            {
                // the ball releases onto a loose arc against the spinning wheel
                ballAngle += ballSpeed * Time.deltaTime;
                // Eases toward -90 at 25 degrees per second each second, and is reset to -320 just
                // before getting there. That makes a loop of about (320 - 95) / 25 = 9 seconds.
                ballSpeed = Mathf.MoveTowards(ballSpeed, -90f, 25f * Time.deltaTime);
                if (ballSpeed > -95f) ballSpeed = -320f;                   // shoved again
                float a = ballAngle * Mathf.Deg2Rad;
                // The ball's position is set in world XZ around the wheel centre, so it does not
                // turn with the wheel.
                ball.position = wheel.position + new Vector3(Mathf.Cos(a) * ballRadius, ballHeight + 0.02f, Mathf.Sin(a) * ballRadius);

                // The rig is only judged on the server; other instances only win through the
                // objective check below.
                if (Net.Net.IsServer) ScanForGravity();
                // Win(false) gives the visuals without repeating the announcement.
                if (objective && objective.Completed) Win(false);          // objective-rigged win
            }
            else
            {
                // settle goes from 0 to 1 in 1.25 seconds.
                settle = Mathf.Min(1f, settle + Time.deltaTime * 0.8f);
                // The pocket point is recomputed through the wheel transform each frame, so it
                // follows the spinning pocket.
                Vector3 pocketTarget = wheel.TransformPoint(Quaternion.Euler(0f, alienPocketAngle, 0f) * new Vector3(pocketRadius, ballHeight - 0.03f, 0f));
                // The added sine arc gives a 0.12 hop peaking halfway, and it returns to zero at
                // settle 1.
                ball.position = Vector3.Lerp(ballFrom, pocketTarget, Mathf.SmoothStep(0f, 1f, settle)) + Vector3.up * Mathf.Sin(settle * Mathf.PI) * 0.12f;
                // Once settled, the lerp start is the pocket itself, so the ball keeps riding it.
                if (settle >= 1f) ballFrom = pocketTarget;
            }
        }

        void ScanForGravity()
        {
            scanTimer -= Time.deltaTime;
            if (scanTimer > 0f) return;
            scanTimer = 0.15f;
            foreach (GravityInstance g in FindObjectsByType<GravityInstance>(FindObjectsSortMode.None))
            {
                if (!g) continue;
                Rigidbody rb = g.GetComponent<Rigidbody>();
                // Wells still moving under non-kinematic physics are ignored until they come to
                // rest.
                if (rb && !rb.isKinematic) continue;
                Vector3 d = g.transform.position - wheel.position;
                // Vertical reach is 4 units, tested separately from the flat pullRadius distance.
                if (Mathf.Abs(d.y) > 4f) continue;
                d.y = 0f;
                if (d.magnitude <= pullRadius) { Win(true); return; }
            }
        }

        void Win(bool logic)
        {
            if (Won) return;
            Won = true;
            settle = 0f;
            ballFrom = ball.position;
            // Slows the spin from 60 to 25 degrees per second.
            wheelSpeed = 25f;

            if (showOnWin != null)
                foreach (GameObject g in showOnWin) if (g) g.SetActive(true);
            AudioManager.PlayLocal("score_tick", wheel.position, 1f, 25f);

            // The objective path stops here with only the local tick sound.
            if (!logic) return;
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
