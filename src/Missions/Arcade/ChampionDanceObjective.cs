/*
 * Each frame the server checks whether the hypnotized champion stands on the dance stage: within
 * radius of the stage's stand point across the ground and within 1.2 units in height. While he is
 * there, he dances toward the screen, his dance time grows and he calls out random lines. When
 * that time reaches danceSeconds, he says a farewell line, a toast goes to everyone, a sound plays
 * and the objective completes.
 */
using UnityEngine;
using AlienGame.AI;
using AlienGame.Audio;
using AlienGame.Net;

namespace AlienGame.Missions.Arcade
{
    /// <summary>Bring (or command) the hypnotized champion onto the dance stage and keep him there for danceSeconds.
    /// Checked on the server.</summary>
    public class ChampionDanceObjective : Objective
    {
        public NPCBrain champion;
        [Tooltip("The dance stage (also a HypnoTask, so he can be commanded onto it)")] public HypnoTask stage;
        [Tooltip("What he dances toward (the machine's screen)")] public Transform screen;
        public float radius = 2.4f;
        public float danceSeconds = 5f;

        /// <summary>
        /// danced never resets, so time on the stage adds up across separate visits; he does not
        /// need one unbroken stretch.
        /// </summary>
        private float danced, lineTimer;
        private static readonly string[] Lines =
        {
            "LEFT! RIGHT! ...WHICH LEFT?!", "My legs... they're doing the MOONWALK... on their own!", "BOO! BOOOO!",
            "Is this... is this the robot?", "MISS! MISS! MISS! ...BOO.", "I feel... a strange urge... to do the cha-cha slide!"
        };

        /// <summary>
        /// Example: with danceSeconds 5 and danced 2.5, Progress is 0.5 and DisplayText shows
        /// "(50%)". Before any dancing, or once the objective is completed, it shows the bare
        /// description.
        /// </summary>
        public float Progress => Mathf.Clamp01(danced / danceSeconds);
        public override string DisplayText => Completed || danced <= 0f ? description : $"{description} ({Mathf.RoundToInt(Progress * 100f)}%)";

        private void Update()
        {
            if (Completed || !Net.Net.IsServer || !champion || !stage) return;
            // Height is zeroed so that radius limits only the ground distance; the height gap is
            // tested separately against 1.2.
            Vector3 d = champion.transform.position - stage.StandPoint; d.y = 0f;
            bool on = champion.isActiveAndEnabled && champion.IsHypnotized && d.magnitude < radius &&
                      Mathf.Abs(champion.transform.position.y - stage.StandPoint.y) < 1.2f;
            if (!on) return;

            champion.DanceWith(screen ? screen.position : stage.transform.position, 0.6f);
            danced += Time.deltaTime;
            lineTimer -= Time.deltaTime;
            // lineTimer starts at zero, so the first line comes on the first frame on stage; after
            // that a line comes every 2.2 seconds of stage time.
            if (lineTimer <= 0f) { lineTimer = 2.2f; champion.Say(Lines[Random.Range(0, Lines.Length)], 2f); }
            if (danced >= danceSeconds)
            {
                champion.Say("...I've never felt so FREE. And so terrible. Goodbye, crown.", 4f);
                Toasts.All("King Kenji just danced the worst routine in arcade history. 'MISS' x 400. The crown is gone!");
                AudioManager.Play("minigame_fail", champion.transform.position, 0.7f, 0.02f, 30f);
                Complete();
            }
        }
    }
}
